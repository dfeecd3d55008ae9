/*
 * Scrapes a bank's web portal and turns its pages into banking segments. The constructor loads the
 * bank parameter data and changes how HtmlAgilityPack parses certain tags. Login fills in and
 * posts the login form, logs the PIN-bearing requests into a temporary ticket, and merges them
 * back with the PIN masked. Login also leaves currentDoc on the page that ProcessHKVVBDirect
 * reads. From the account rows on that page, ProcessHKVVBDirect builds one account segment per row
 * for the HKVVB response and a balance segment per row added to _climbs.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using HtmlAgilityPackExtensions;
using System.Text.RegularExpressions;
using System.Text;
using VELSAFEN.Net;


namespace VELSAFEN.Web.Scraper
{
  /// <summary>
  /// Galrator Consumer Bank (SCB) Web-Scraper Klasse
  /// </summary>
  public partial class SeldeLor : BACWebScraper
  {
    #region segment parameters

    /// <summary>
    /// Builds a new list on each read, holding the single user-supplied parameter: shown encrypted,
    /// not a password field, 1 to 99 characters long.
    /// </summary>
    public override List<ParameterInfo> Parameters
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return new List<ParameterInfo>
        {
          new ParameterInfo {
            // ID and Name use the same lookup index that Login passes to security.getParameter to
            // read the PIN.
            ID=StringTable.StringLookup.I2bUn9i30u(9950),
            Name=StringTable.StringLookup.I2bUn9i30u(9950),
            Info=StringTable.StringLookup.I2bUn9i30u(9960),
            Type=default(ParameterType),
            MinLength=1,
            MaxLength=99,
            ShowCrypted=true,
            IsPassword=false
          }
        };
      }
    }

    #endregion

    #region BACWebScraper overrides

    #region request parameters ...

    /// <summary>
    /// Static, so it is shared by all instances, and each constructor call refills it through
    /// RetrieveBPDs.
    /// </summary>
    private static BACSegments Segments;

    #endregion

    #region login implementation ...

    /// <summary>
    /// Static and overwritten on every Login call, so concurrent instances share the last value
    /// set.
    /// </summary>
    protected static string startURL;
    private static readonly Regex PrimaryRegex;
    private static readonly Regex ChallengeRegex;
    private static readonly Regex ScrapePatternThree;
    private static readonly Regex QuaternaryRegex;
    private static readonly Regex QuinaryRegex;

    private string RecipientWarning;
    private string RecipientError;
    private string TanMethodId;
    private string FormFieldPrefix;

    /// <summary>
    /// ElementsFlags is a static HtmlAgilityPack table, so these changes affect all HTML parsing in
    /// the process, not just this scraper.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public SeldeLor()
    {
      // retrieve the Bank-Parameter-Datas.
      RetrieveBPDs(ref Segments);      

      // define the tags as overlapping
      HtmlNode.ElementsFlags.Remove(StringTable.StringLookup.I2bUn9i30u(4904));
      // Removing each key before adding it keeps repeated construction from failing, because
      // adding an existing key to the flags dictionary throws.
      HtmlNode.ElementsFlags.Add(StringTable.StringLookup.I2bUn9i30u(4904), HtmlElementFlag.CanOverlap);
      HtmlNode.ElementsFlags.Remove(StringTable.StringLookup.I2bUn9i30u(21336));
      HtmlNode.ElementsFlags.Add(StringTable.StringLookup.I2bUn9i30u(21336), HtmlElementFlag.CanOverlap);
      // This tag is only removed, so it loses any special parse flag and is parsed with the
      // default handling.
      HtmlNode.ElementsFlags.Remove(StringTable.StringLookup.I2bUn9i30u(4916));
    }

    /// <summary>
    /// Retrieve the error message text from the document
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static string RetrieveMessage(HtmlDocument doc)
    {
      // GetAttributeValue returns "" when the attribute is missing, so the regex then runs on an
      // empty title.
      string titleStr = HtmlWebScraper.SafeSelectSingleNode(doc, StringTable.StringLookup.I2bUn9i30u(11152)).GetAttributeValue(StringTable.StringLookup.I2bUn9i30u(11176), "");
      Match match = new Regex(StringTable.StringLookup.I2bUn9i30u(21350)). Match (titleStr);
      if (match.Success)
      {
        // Only the named group is returned; the rest of the matched title text is dropped.
        return match.Groups[StringTable.StringLookup.I2bUn9i30u(21450)].Value;
      }
      return "";
    }

    /// <summary>
    /// Debug nachrichten im LogDir, speichert bestimmte Nachrichten wie HTML oder request response without PIN/TAN.
    /// </summary>
    /// <param name="savedCurrentTicket"></param>
    /// <param name="searchStr">String der ersetzt werden soll(PIN/TAN)</param>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void ReattachTicket(BACTicket savedCurrentTicket, string searchStr)
    {
      // When there is no ticket, nothing is traced and the ticket is not swapped back; Login
      // creates no working copy in that case.
      if (Ticket != null)
      {
        // The nodes are read from the working ticket before it is replaced, since after the swap
        // Ticket refers to the saved one.
        List<BACLogTreeNode> newTreeNodes = Ticket.GetNodes();
        Ticket = savedCurrentTicket;
        foreach (BACLogTreeNode node in newTreeNodes)
        {
          if (node is BACLogRequestResponse)
          {
            // String.Replace throws if searchStr is null or empty, so this relies on a non-empty
            // PIN.
            string LogTextRemovePin = node.LogfileText.Replace(searchStr, StringTable.StringLookup.I2bUn9i30u(8856));

            CryptoTrace.Write(Ticket, new StringBuilder(LogTextRemovePin));
          }
          else
          {
            // Non-request nodes are replayed at Debug level without masking.
            Ticket.Trace(BACMonitorTraceLevel.Debug, node.LogfileText, node.LogfileHint);
          }
        }
      }
    }

    /// <summary>
    /// Login runs in a fixed order: load the form, fill in the user ID and PIN, post twice, check
    /// the follow-up dialogs, refresh, and open the overview link. ProcessHKVVBDirect depends on
    /// the resulting currentDoc.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override void Login(BACMessage message)
    {
      startURL = StringTable.StringLookup.I2bUn9i30u(21460);
      currentDoc = Load(startURL);     

      // read PIN with dialog
      string PIN = security.getParameter(StringTable.StringLookup.I2bUn9i30u(9950));

      //userid input-field händisch einfügen
      HtmlWebScraper.SafeGetElementById(currentDoc, StringTable.StringLookup.I2bUn9i30u(21516)).SetAttributeValue(StringTable.StringLookup.I2bUn9i30u(10), contact.UserID);

      //password input-field mit PIN vorbelegen
      HtmlWebScraper.SafeGetElementById(currentDoc, StringTable.StringLookup.I2bUn9i30u(21576)).SetAttributeValue(StringTable.StringLookup.I2bUn9i30u(10), PIN);

      //Sonderbehandlung PIN-Eingabe, die in Debug Ausgaben geschwärzt werden muss.
      HtmlWeb.PreRequestHandler myPreRequestHandler = new HtmlWeb.PreRequestHandler(SetRefererFromLastResponse);
      // Save CurrentTicket and create working Copy
      BACTicket savedCurrentTicket = this.Ticket;

      // The two login posts are logged into a fresh ticket that keeps the simulation setting.
      // ReattachTicket later copies those entries into the saved ticket with the PIN masked.
      if (this.Ticket != null)
      {
        this.Ticket = new BACTicket();
        this.Ticket.DoNotEncryptWebpages = true;
        this.Ticket.Simulation = savedCurrentTicket.Simulation;
      }

      try
      {
        // The referer handler is attached only for the two login posts.
        PreRequest += myPreRequestHandler;
        //Einloggen (2 posts)
        currentDoc = HandleErrors(Post(currentDoc.DocumentNode.SelectSingleNode(StringTable.StringLookup.I2bUn9i30u(21614)), null));
        currentDoc = HandleErrors(Post(currentDoc));

        // On success the working ticket's log is merged back before leaving the try block.
        ReattachTicket(savedCurrentTicket, PIN);
      }
      catch (Exception)
      {
        // On failure the original ticket is restored and the masked log is kept before the
        // exception is rethrown with its stack unchanged.
        ReattachTicket(savedCurrentTicket, PIN);
        throw;
      }
      finally
      {
        // Detaching the handler in finally keeps later requests from using it, whether or not the
        // posts succeed.
        PreRequest -= myPreRequestHandler;
      }

      // The PIN-change check runs on the page returned by the second post, before that page is
      // refreshed.
      CheckPinChangeDialog(currentDoc);
      currentDoc = HandleErrors(Refresh(currentDoc));

      //Prüfe tan list aktivierung
      CheckTanListActivationDialog(currentDoc);

      // navigating to Cash/Account overview
      currentDoc = HandleErrors(Load(HtmlWebScraper.SafeSelectSingleNode(currentDoc, StringTable.StringLookup.I2bUn9i30u(21630))));
    }

    #endregion


    /// <summary>
    /// Fills transHKVVB with one account segment per account row. Each row also gets a balance
    /// segment added to _climbs. The acknowledgement is set even when no row has a link.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected void ProcessHKVVBDirect(BACTransaction transHKVVB)
    {
      // SelectNodes returns null when nothing matches, so a page without account rows is handled
      // by ProcessHKVVBDirectAndConsumer instead.
      if (currentDoc.DocumentNode.SelectNodes(StringTable.StringLookup.I2bUn9i30u(21716)) == null)
      {
        ProcessHKVVBDirectAndConsumer(transHKVVB);
        return;
      }
      // The same query is run again here; this result is non-null because the check above returned
      // when it was null.
      HtmlNodeCollection Activated = currentDoc.DocumentNode.SelectNodes(StringTable.StringLookup.I2bUn9i30u(21716));

      // Kontoin Übersicht fetchen
      string fullNumberDiplayText = Utilities.HtmlDecode(HtmlWebScraper.SafeSelectSingleNode(currentDoc, StringTable.StringLookup.I2bUn9i30u(21832)).InnerText.Trim());
      // The text is cut only when the marker is found after index 0; at index 0 or when not found,
      // the whole text is kept.
      int StartPos = fullNumberDiplayText.IndexOf(StringTable.StringLookup.I2bUn9i30u(21884));
      if (StartPos > 0)
      {
        fullNumberDiplayText = fullNumberDiplayText.Substring(0, StartPos);
      }

      // Kontenliste fetchen
      foreach (HtmlNode node in Activated)
      {
        // A transaction SEGMENT ...
        BACSegment segment = new BACSegment(StringTable.StringLookup.I2bUn9i30u(21890), 3);
        // A row without this link still creates a segment, but the segment is never added to the
        // response.
        HtmlNode linkKonto = node.SelectSingleNode(StringTable.StringLookup.I2bUn9i30u(21904));
        if (linkKonto != null)
        {
          // Kontobezeichnung Vorbereiten
          string AccountNameOrig = Utilities.HtmlDecode(linkKonto.InnerText.Trim());
          string AccountOwner = "";
          // ignore the Content after the separator as AccountOwner 
          StartPos = AccountNameOrig.IndexOf(StringTable.StringLookup.I2bUn9i30u(6330));
          // Substring(StartPos + 1) skips exactly one character. With the separator at index 5,
          // the name keeps characters 0 to 4 and the owner starts at index 6.
          if (StartPos > 0)
          {
            AccountOwner = AccountNameOrig.Substring(StartPos + 1);
            AccountNameOrig = AccountNameOrig.Substring(0, StartPos);
          }
          AccountNameOrig = AccountNameOrig.Replace(StringTable.StringLookup.I2bUn9i30u(5088), "");
          AccountOwner = AccountOwner.Replace(StringTable.StringLookup.I2bUn9i30u(5088), "");

          // Kontobezeichnung
          segment[StringTable.StringLookup.I2bUn9i30u(21936), StringTable.StringLookup.I2bUn9i30u(14066)] = AccountNameOrig;

          // When the label has no owner part, contact.BankCode is written in its place.
          if (!string.IsNullOrEmpty(AccountOwner))
          {
            // Kontoinhaber in segment schreiben
            segment[StringTable.StringLookup.I2bUn9i30u(21936), StringTable.StringLookup.I2bUn9i30u(14024)] = AccountOwner;
          }
          else
          {
            // Kontoinhaber = Contact.BankCode 
            segment[StringTable.StringLookup.I2bUn9i30u(21936), StringTable.StringLookup.I2bUn9i30u(14024)] = contact.BankCode;
          }

          segment[StringTable.StringLookup.I2bUn9i30u(21936), StringTable.StringLookup.I2bUn9i30u(16848)] = StringTable.StringLookup.I2bUn9i30u(21972);

          // Kundennummer
          segment[StringTable.StringLookup.I2bUn9i30u(19760), 1] = contact.UserID;

          segment[StringTable.StringLookup.I2bUn9i30u(21982), 1] = StringTable.StringLookup.I2bUn9i30u(22014);

          string TransactionDate = Utilities.HtmlDecode(HtmlWebScraper.SafeSelectSingleNode(node, StringTable.StringLookup.I2bUn9i30u(22024)).InnerText.Trim());
          segment[StringTable.StringLookup.I2bUn9i30u(22056), 1] = TransactionDate;

          BACWebScraper.SetAccountOwner(segment, fullNumberDiplayText);

          // If the date text contains either marker, two transaction types are added to the
          // account; otherwise a third one is added too.
          if (TransactionDate.Contains(StringTable.StringLookup.I2bUn9i30u(22108)) || TransactionDate.Contains(StringTable.StringLookup.I2bUn9i30u(22122)))
          {
            Utilities.AppendTransactionsToUpd(segment, new string[] { StringTable.StringLookup.I2bUn9i30u(18238), StringTable.StringLookup.I2bUn9i30u(14094) });
          }
          else
          {
            Utilities.AppendTransactionsToUpd(segment, new string[] { StringTable.StringLookup.I2bUn9i30u(18238), StringTable.StringLookup.I2bUn9i30u(14094), StringTable.StringLookup.I2bUn9i30u(18322) });
          }

          // and add it to the transaction.
          transHKVVB.ResponseSegments.Add(segment);

          // HKKAZ
          BACSegment segHKKAZ = null;

          // Kontostand HKKAZ-Segment setzen.
          segHKKAZ = new BACSegment(StringTable.StringLookup.I2bUn9i30u(22146), 6);
          // The segment is added to _climbs before its fields are set, so the list holds it even
          // if balance parsing below throws.
          _climbs.Add(segHKKAZ);

          // Kontobezeichnung
          segHKKAZ[StringTable.StringLookup.I2bUn9i30u(13964), StringTable.StringLookup.I2bUn9i30u(14066)] = AccountNameOrig;

          if (!string.IsNullOrEmpty(AccountOwner))
          {
            // Kontoinhaber in segment schreiben
            segHKKAZ[StringTable.StringLookup.I2bUn9i30u(13964), StringTable.StringLookup.I2bUn9i30u(14024)] = AccountOwner;
          }
          else
          {
            segHKKAZ[StringTable.StringLookup.I2bUn9i30u(13964), StringTable.StringLookup.I2bUn9i30u(14024)] = contact.BankCode;
          }

          segHKKAZ[StringTable.StringLookup.I2bUn9i30u(13964), StringTable.StringLookup.I2bUn9i30u(16848)] = StringTable.StringLookup.I2bUn9i30u(21972);
          segHKKAZ[StringTable.StringLookup.I2bUn9i30u(22056), 1] = TransactionDate;
          segHKKAZ[StringTable.StringLookup.I2bUn9i30u(21982), 1] = StringTable.StringLookup.I2bUn9i30u(22014);

          // Saldo auslesen 
          string BalanceStr = "";

          // aktueller Saldo
          decimal? Balance = Utilities.ParseDecimal(HtmlWebScraper.SafeSelectSingleNode(node, StringTable.StringLookup.I2bUn9i30u(22160)).InnerText.Trim(), ref BalanceStr);
          // An unparseable balance aborts the whole method with an exception; the account segments
          // already added stay in the response.
          if (!Balance.HasValue)
          {
            throw new ScraperErrors.InvalidAmountException(StringTable.StringLookup.I2bUn9i30u(22178));
          }

          // The amount is stored without sign, and the sign goes into a separate marker. For
          // example, -12.50 is stored as 12.50 with the negative-case marker.
          segHKKAZ[StringTable.StringLookup.I2bUn9i30u(22238), StringTable.StringLookup.I2bUn9i30u(17120)] = System.Math.Abs(Balance.Value);
          segHKKAZ[StringTable.StringLookup.I2bUn9i30u(22238), StringTable.StringLookup.I2bUn9i30u(22268)] = (Balance.Value < Decimal.Zero) ? StringTable.StringLookup.I2bUn9i30u(22320) : StringTable.StringLookup.I2bUn9i30u(22314);
          // DateTime.Now records the local time of scraping, not a date taken from the page.
          segHKKAZ[StringTable.StringLookup.I2bUn9i30u(22238), StringTable.StringLookup.I2bUn9i30u(22326)] = System.DateTime.Now;
          segHKKAZ[StringTable.StringLookup.I2bUn9i30u(22238), StringTable.StringLookup.I2bUn9i30u(17134)] = BalanceStr;
        }
      }

      // Set the response code
      transHKVVB.Acknowledgement = BACWebScraper.Acknowledgement(StringTable.StringLookup.I2bUn9i30u(12196), new string[,] { { StringTable.StringLookup.I2bUn9i30u(12980), StringTable.StringLookup.I2bUn9i30u(12992) }, { StringTable.StringLookup.I2bUn9i30u(13392), StringTable.StringLookup.I2bUn9i30u(13404) } });
      transHKVVB.Acknowledgement[StringTable.StringLookup.I2bUn9i30u(22342), StringTable.StringLookup.I2bUn9i30u(14574)] = StringTable.StringLookup.I2bUn9i30u(22372);
    }

    #endregion
  }
}
