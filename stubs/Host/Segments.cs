// Stand-in for the banking host that loads the scraper: its segments, messages and the other
// dialog types the scraper calls. Plain, not the host.
using System;
using System.Collections.Generic;

namespace VELSAFEN.Net
{
	/// <summary>A message segment: one store of values keyed by group and field.</summary>
	public class BACSegment
	{
		public readonly string Code;
		public readonly short Version;
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public BACSegment(string code, short version)
		{
			Code = code;
			Version = version;
		}

		public object this[string group, string field]
		{
			get { object value; values.TryGetValue(group + "/" + field, out value); return value; }
			set { values[group + "/" + field] = value; }
		}

		public object this[string group, int field]
		{
			get { return this[group, field.ToString()]; }
			set { this[group, field.ToString()] = value; }
		}

		/// <summary>Throws when a field of the segment holds no value.</summary>
		public void Verify()
		{
			foreach (KeyValuePair<string, object> value in values)
			{
				if (value.Value == null)
				{
					throw new ScrapeException(ScrapeException.TargetMessageLevel.Internal, Code + ": field " + value.Key + " has no value");
				}
			}
		}
	}

	/// <summary>A list of segments, such as the bank parameter data.</summary>
	public class BACSegments : List<BACSegment>
	{
		/// <summary>The parameters of the highest version of the segment with this code.</summary>
		public BACBankParameters FindBest(string code)
		{
			BACSegment best = null;
			foreach (BACSegment segment in this)
			{
				if (segment.Code == code && (best == null || segment.Version > best.Version))
				{
					best = segment;
				}
			}
			return new BACBankParameters(best);
		}
	}

	public class BACBankParameters
	{
		private readonly BACSegment segment;

		public BACBankParameters(BACSegment segment)
		{
			this.segment = segment;
		}

		/// <summary>The parameter's value, or the default when the bank data has none.</summary>
		public BACParameterValue this[string name, string defaultValue]
		{
			get { return new BACParameterValue((segment == null ? null : segment[name, 1] as string) ?? defaultValue); }
		}
	}

	public class BACParameterValue
	{
		private readonly string text;

		public BACParameterValue(string text)
		{
			this.text = text;
		}

		public int ToInt()
		{
			return int.Parse(text);
		}
	}

	public class BACTransaction
	{
		public readonly BACMessage Message;
		public readonly BACSegment OrderSegment;
		public readonly List<BACSegment> ResponseSegments = new List<BACSegment>();
		public BACSegment Acknowledgement;

		// What the host reads from the order segment before it runs the transaction.
		public BACAccount Account;
		public DateTime StartDate;
		public DateTime EndDate;
		public bool AllAccounts;
		public BACSepaMessage SepaMessage;

		public BACTransaction(BACMessage message, BACSegment orderSegment)
		{
			Message = message;
			OrderSegment = orderSegment;
			message.Transactions.Add(this);
		}
	}

	public class BACMessage
	{
		public readonly List<BACTransaction> Transactions = new List<BACTransaction>();
		public BACSegment Acknowledgement;

		/// <summary>The highest numeric row code of the transactions' acknowledgements.</summary>
		public BACEvaluateResult Evaluate()
		{
			int highest = 0;
			foreach (BACTransaction transaction in Transactions)
			{
				for (int i = 0; transaction.Acknowledgement != null && transaction.Acknowledgement["HIRMS", i] != null; i++)
				{
					int code;
					if (int.TryParse(transaction.Acknowledgement["HIRMS", i].ToString(), out code) && code > highest)
					{
						highest = code;
					}
				}
			}
			return new BACEvaluateResult(highest);
		}
	}

	public class BACEvaluateResult
	{
		private readonly int statusCode;

		public BACEvaluateResult(int statusCode)
		{
			this.statusCode = statusCode;
		}

		public int GetStatusCode()
		{
			return statusCode;
		}
	}

	public class BACAccount
	{
		public string AccountNumber;
		public string BankCode;
		public string IBAN;
		public string BIC;
		public string NameEins;

		/// <summary>Equal when they match with blanks and leading zeros left out, in any case.</summary>
		public static bool AreEqualAccountNumbers(string first, string second)
		{
			if (first == null || second == null)
			{
				return first == second;
			}
			return string.Equals(first.Replace(" ", "").TrimStart('0'), second.Replace(" ", "").TrimStart('0'), StringComparison.OrdinalIgnoreCase);
		}
	}

	public class BACSepaOrder
	{
		public decimal? Amount;
		public BACAccount ToAccount;
		public string Purpose;
	}

	public class BACSepaMessage
	{
		public readonly List<BACSepaOrder> Orders = new List<BACSepaOrder>();
		public DateTime ExecutionDate;
	}

	public class BACSecureString
	{
		private readonly string value;

		public BACSecureString(string value)
		{
			this.value = value;
		}

		public string GetPlainString()
		{
			return value;
		}
	}

	public class BACChallengeResponseData
	{
		public string Challenge;
		public DateTime ChallengeTimestamp;
	}

	public class BACTwoStepProcedure
	{
		public string ID;
	}

	public class BACContact
	{
		public string UserID;
		public string BankCode;
		public BACSegments BankData = new BACSegments();
		public BACTwoStepProcedure ActiveTanMethod;
		public BACSecureString Tan;
		private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

		public string this[string name]
		{
			get { string value; settings.TryGetValue(name, out value); return value; }
			set { settings[name] = value; }
		}

		public BACTwoStepProcedure GetActiveTanMethod()
		{
			return ActiveTanMethod;
		}

		public BACSecureString GetTan()
		{
			return Tan;
		}
	}

	/// <summary>The parameters the host asks the user for, such as the PIN.</summary>
	public class BACSecurity
	{
		private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

		public void setParameter(string name, string value)
		{
			parameters[name] = value;
		}

		public string getParameter(string name)
		{
			string value;
			parameters.TryGetValue(name, out value);
			return value;
		}
	}

	public enum ParameterType
	{
		Text
	}

	public class ParameterInfo
	{
		public string ID;
		public string Name;
		public string Info;
		public ParameterType Type;
		public int MinLength;
		public int MaxLength;
		public bool ShowCrypted;
		public bool IsPassword;
	}
}
