// Stand-in for the banking host that loads the scraper: its web-scraping base on
// HtmlAgilityPack documents, with real HTTP requests, form posts and cookies. Plain, not the host.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using HtmlAgilityPack;
using VELSAFEN.Net;

namespace VELSAFEN.Web
{
	/// <summary>The handlers the scraper hangs on its requests and responses.</summary>
	public class HtmlWeb
	{
		/// <summary>Runs before a request is sent; false leaves the request unsent.</summary>
		public delegate bool PreRequestHandler(BACHttpWebRequest request);

		/// <summary>Runs on each response; the buffer holds the body as text and takes trace lines.</summary>
		public delegate void PostResponseHandler(BACHttpWebRequest request, BACHttpWebResponse response, StringBuilder buffer);
	}
}

namespace VELSAFEN.Net
{
	public class BACHttpWebRequest
	{
		public readonly HttpWebRequest Request;

		public BACHttpWebRequest(HttpWebRequest request)
		{
			Request = request;
		}

		public void SetReferer(string url)
		{
			Request.Referer = url;
		}
	}

	public class BACHttpWebResponse
	{
		public readonly string ContentType;
		private readonly byte[] body;

		public BACHttpWebResponse(string contentType, byte[] body)
		{
			ContentType = contentType;
			this.body = body;
		}

		/// <summary>The whole body, anew on each call.</summary>
		public Stream GetResponseStream()
		{
			return new MemoryStream(body, false);
		}
	}
}

namespace HtmlAgilityPackExtensions
{
	public class HtmlWebScraper
	{
		/// <summary>Form fields that are URL-encoded with the given encoding.</summary>
		public class UrlEncodedFormFields : NameValueCollection
		{
			public readonly Encoding Encoding;

			public UrlEncodedFormFields(Encoding encoding)
			{
				Encoding = encoding ?? Encoding.UTF8;
			}
		}

		/// <summary>Names of fields whose values are masked in the log.</summary>
		private static readonly HashSet<string> TanFieldNames = new HashSet<string>();

		protected HtmlDocument currentDoc;
		public Uri LastResponseUri;
		public BACTicket Ticket;
		public event VELSAFEN.Web.HtmlWeb.PreRequestHandler PreRequest;
		public event VELSAFEN.Web.HtmlWeb.PostResponseHandler PostResponse;
		private readonly CookieContainer cookies = new CookieContainer();

		public HtmlDocument Load(string url)
		{
			return Send("GET", Resolve(url), null, null);
		}

		/// <summary>Follows a link's href or a frame's src; a form is submitted.</summary>
		public HtmlDocument Load(HtmlNode node)
		{
			if (node.Name == "form")
			{
				if (node.GetAttributeValue("method", "get").ToLower() == "post")
				{
					return Post(node, null);
				}
				UriBuilder target = new UriBuilder(extractFormAction(node));
				target.Query = Encode(collectFormFields(node), Encoding.UTF8);
				return Send("GET", target.Uri, null, null);
			}
			string url = node.GetAttributeValue("href", null) ?? node.GetAttributeValue("src", null);
			if (url == null)
			{
				throw new ScrapeException(ScrapeException.TargetMessageLevel.Internal, "Nothing to load at " + node.XPath);
			}
			return Load(HtmlEntity.DeEntitize(url));
		}

		/// <summary>Posts the fields of the form or of the block given, with the submitter's
		/// name and value, to the enclosing form's action. A button given alone is the submitter.</summary>
		public HtmlDocument Post(HtmlNode formOrBlock, HtmlNode submitter)
		{
			if (submitter == null && IsSubmitter(formOrBlock))
			{
				submitter = formOrBlock;
				formOrBlock = EnclosingForm(formOrBlock);
			}
			NameValueCollection fields = collectFormFields(formOrBlock);
			if (submitter != null && IsSubmitter(submitter) && submitter.GetAttributeValue("name", "") != "")
			{
				fields.Add(submitter.GetAttributeValue("name", ""), submitter.GetAttributeValue("value", ""));
			}
			return Post(fields, extractFormAction(formOrBlock).AbsoluteUri);
		}

		public HtmlDocument Post(HtmlNode formOrBlock)
		{
			return Post(formOrBlock, null);
		}

		/// <summary>Posts the document's first form.</summary>
		public HtmlDocument Post(HtmlDocument document)
		{
			return Post(SafeSelectSingleNode(document, "//form"), null);
		}

		public HtmlDocument Post(NameValueCollection fields, string url)
		{
			return Send("POST", Resolve(url), fields, Encoding.UTF8);
		}

		/// <summary>Posts the fields to the action of the form that holds the node.</summary>
		public HtmlDocument Post(UrlEncodedFormFields fields, HtmlNode node)
		{
			return Send("POST", extractFormAction(node), fields, fields.Encoding);
		}

		/// <summary>Follows the document's meta refresh; without one the document stays.</summary>
		public HtmlDocument Refresh(HtmlDocument document)
		{
			HtmlNode meta = document.DocumentNode.SelectSingleNode("//meta[translate(@http-equiv,'REFSH','refsh')='refresh']");
			string content = meta == null ? "" : meta.GetAttributeValue("content", "");
			int start = content.IndexOf("url=", StringComparison.OrdinalIgnoreCase);
			return start < 0 ? document : Load(HtmlEntity.DeEntitize(content.Substring(start + 4).Trim('\'', '"', ' ')));
		}

		protected Uri extractFormAction(HtmlNode formOrBlock)
		{
			string action = HtmlEntity.DeEntitize(EnclosingForm(formOrBlock).GetAttributeValue("action", ""));
			return action == "" ? LastResponseUri : Resolve(action);
		}

		/// <summary>The fields a browser would send for the form or block: named inputs (checked
		/// ones of checkboxes and radios, no buttons), selects with their selected option, textareas.</summary>
		protected NameValueCollection collectFormFields(HtmlNode formOrBlock)
		{
			NameValueCollection fields = new NameValueCollection();
			foreach (HtmlNode field in formOrBlock.SelectNodes(".//input|.//select|.//textarea") ?? Enumerable.Empty<HtmlNode>())
			{
				string name = field.GetAttributeValue("name", "");
				string type = field.GetAttributeValue("type", "text").ToLower();
				if (name == "" || IsSubmitter(field) || type == "file" || type == "reset"
					|| ((type == "checkbox" || type == "radio") && field.Attributes["checked"] == null))
				{
					continue;
				}
				if (field.Name == "select")
				{
					HtmlNode option = new HtmlSelectBox(field).GetSelectedOption();
					fields.Add(name, option == null ? "" : option.GetAttributeValue("value", HtmlEntity.DeEntitize(option.InnerText)));
				}
				else
				{
					fields.Add(name, HtmlEntity.DeEntitize(field.Name == "textarea" ? field.InnerText : field.GetAttributeValue("value", type == "checkbox" || type == "radio" ? "on" : "")));
				}
			}
			return fields;
		}

		public static HtmlNode SafeSelectSingleNode(HtmlDocument document, string xpath)
		{
			return SafeSelectSingleNode(document.DocumentNode, xpath);
		}

		public static HtmlNode SafeSelectSingleNode(HtmlNode node, string xpath)
		{
			HtmlNode found = node.SelectSingleNode(xpath);
			if (found == null)
			{
				throw new ScrapeException(ScrapeException.TargetMessageLevel.Internal, "Element not found: " + xpath);
			}
			return found;
		}

		public static HtmlNode SafeGetElementById(HtmlDocument document, string id)
		{
			HtmlNode found = document.GetElementbyId(id);
			if (found == null)
			{
				throw new ScrapeException(ScrapeException.TargetMessageLevel.Internal, "Element not found: #" + id);
			}
			return found;
		}

		/// <summary>The matching nodes; an empty collection when none match.</summary>
		public static HtmlNodeCollection SafeSelectNodes(HtmlNode node, string xpath)
		{
			return node.SelectNodes(xpath) ?? new HtmlNodeCollection(node);
		}

		public static HtmlNodeCollection SafeSelectNodes(HtmlDocument document, string xpath)
		{
			return SafeSelectNodes(document.DocumentNode, xpath);
		}

		/// <summary>Marks the field as holding a TAN, so its value is masked in the log.</summary>
		public static void MarkTanInputField(HtmlNode node)
		{
			TanFieldNames.Add(node.GetAttributeValue("name", ""));
		}

		private static bool IsSubmitter(HtmlNode node)
		{
			string type = node.GetAttributeValue("type", node.Name == "button" ? "submit" : "").ToLower();
			return (node.Name == "input" || node.Name == "button") && (type == "submit" || type == "image" || type == "button");
		}

		private static HtmlNode EnclosingForm(HtmlNode node)
		{
			return node.Name == "form" ? node : SafeSelectSingleNode(node, "ancestor::form");
		}

		private Uri Resolve(string url)
		{
			Uri uri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri) && (LastResponseUri == null || !Uri.TryCreate(LastResponseUri, url, out uri)))
			{
				throw new ScrapeException(ScrapeException.TargetMessageLevel.Internal, "Cannot load '" + url + "': it is no web address");
			}
			return uri;
		}

		private static string Encode(NameValueCollection fields, Encoding encoding)
		{
			return string.Join("&", fields.AllKeys.SelectMany(name => fields.GetValues(name).Select(value =>
				HttpUtility.UrlEncode(name, encoding) + "=" + HttpUtility.UrlEncode(value, encoding))));
		}

		private HtmlDocument Send(string method, Uri uri, NameValueCollection fields, Encoding encoding)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
			request.Method = method;
			request.CookieContainer = cookies;
			BACHttpWebRequest bacRequest = new BACHttpWebRequest(request);
			if (PreRequest != null && !PreRequest(bacRequest))
			{
				return currentDoc;
			}
			StringBuilder log = new StringBuilder(method + " " + uri.AbsoluteUri + "\r\n");
			if (fields != null)
			{
				byte[] body = Encoding.ASCII.GetBytes(Encode(fields, encoding));
				request.ContentType = "application/x-www-form-urlencoded";
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}
				foreach (string name in fields.AllKeys)
				{
					log.Append(name + "=" + (TanFieldNames.Contains(name) ? "*****" : fields[name]) + "\r\n");
				}
			}
			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException e) when (e.Response != null)
			{
				response = (HttpWebResponse)e.Response;
			}
			byte[] content;
			string contentType = response.ContentType, charset = response.CharacterSet;
			using (response)
			using (MemoryStream buffer = new MemoryStream())
			{
				response.GetResponseStream().CopyTo(buffer);
				content = buffer.ToArray();
				LastResponseUri = response.ResponseUri;
				log.Append((int)response.StatusCode + " " + contentType + "\r\n");
			}
			Encoding responseEncoding = string.IsNullOrEmpty(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset);
			string page = responseEncoding.GetString(content);
			StringBuilder text = new StringBuilder(page);
			if (PostResponse != null)
			{
				PostResponse(bacRequest, new BACHttpWebResponse(contentType, content), text);
			}
			if (Ticket != null)
			{
				CryptoTrace.Write(Ticket, log.Append(text));
			}
			HtmlDocument document = new HtmlDocument();
			document.LoadHtml(page);
			return document;
		}
	}

	public class HtmlSelectBox
	{
		public readonly HtmlNode Node;

		public HtmlSelectBox(HtmlNode node)
		{
			Node = node;
		}

		public List<HtmlNode> GetOptions()
		{
			return (Node.SelectNodes(".//option") ?? Enumerable.Empty<HtmlNode>()).ToList();
		}

		/// <summary>The option marked selected, else the first one.</summary>
		public HtmlNode GetSelectedOption()
		{
			List<HtmlNode> options = GetOptions();
			return options.FirstOrDefault(option => option.Attributes["selected"] != null) ?? options.FirstOrDefault();
		}

		public bool SelectOption(string value)
		{
			return Select(GetOptions().FirstOrDefault(option => option.GetAttributeValue("value", option.InnerText) == value));
		}

		public bool SelectOptionByText(string text)
		{
			return Select(GetOptions().FirstOrDefault(option => HtmlEntity.DeEntitize(option.InnerText).Trim() == text));
		}

		private bool Select(HtmlNode chosen)
		{
			if (chosen == null)
			{
				return false;
			}
			foreach (HtmlNode option in GetOptions())
			{
				option.Attributes.Remove("selected");
			}
			chosen.SetAttributeValue("selected", "selected");
			return true;
		}
	}

	public class HtmlRadioButtonGroup
	{
		private readonly HtmlNodeCollection buttons;

		public HtmlRadioButtonGroup(HtmlNodeCollection buttons)
		{
			this.buttons = buttons;
		}

		public void SelectRadioButton(int index)
		{
			Check(buttons[index]);
		}

		public void SelectRadioButton(string value)
		{
			Check(buttons.First(button => button.GetAttributeValue("value", "") == value));
		}

		private void Check(HtmlNode chosen)
		{
			foreach (HtmlNode button in buttons)
			{
				button.Attributes.Remove("checked");
			}
			chosen.SetAttributeValue("checked", "checked");
		}
	}

	/// <summary>Writes requests and responses to the dialog's log.</summary>
	public static class CryptoTrace
	{
		public static void Write(BACTicket ticket, StringBuilder text)
		{
			ticket.Add(new BACLogRequestResponse { Level = BACMonitorTraceLevel.Debug, LogfileText = text.ToString() });
		}

		/// <summary>Appends "name: value"; as a block the value starts on its own line.</summary>
		public static void AppendNameValueCrLf(StringBuilder buffer, string name, string value, bool block)
		{
			buffer.Append(name + ":" + (block ? "\r\n" : " ") + value + "\r\n");
		}

		/// <summary>Appends the bytes in Base64.</summary>
		public static void AppendNameValueCrLf(StringBuilder buffer, string name, byte[] value, bool block)
		{
			AppendNameValueCrLf(buffer, name, Convert.ToBase64String(value), block);
		}
	}

	public static class HtmlNodeExtensions
	{
		public static HtmlNode SafeSelectSingleNode(this HtmlDocument document, string xpath)
		{
			return HtmlWebScraper.SafeSelectSingleNode(document, xpath);
		}

		public static HtmlNode SafeSelectSingleNode(this HtmlNode node, string xpath)
		{
			return HtmlWebScraper.SafeSelectSingleNode(node, xpath);
		}

		public static HtmlNode SafeGetElementById(this HtmlDocument document, string id)
		{
			return HtmlWebScraper.SafeGetElementById(document, id);
		}

		public static HtmlNodeCollection SafeSelectNodes(this HtmlDocument document, string xpath)
		{
			return HtmlWebScraper.SafeSelectNodes(document, xpath);
		}

		public static HtmlNodeCollection SafeSelectNodes(this HtmlNode node, string xpath)
		{
			return HtmlWebScraper.SafeSelectNodes(node, xpath);
		}

		public static string GetXPath(this HtmlNode node)
		{
			return node.XPath;
		}
	}
}
