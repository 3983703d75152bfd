/*
 * Defines the data shapes for a licence check: a status enum, a record of one check's outcome, the
 * request inputs, event arguments that carry a status, and classes that Newtonsoft.Json fills from
 * a web service reply. ApiResponse wraps LicenceDetails under "data", and MessagesResponse holds a
 * list of StatusMessage under "messages". The JSON classes use ordinary properties tagged with
 * JsonProperty. LicenceRecord, LicenceRequest and ProjectorStatusEventArgs instead expose each
 * field through a pair of methods with the same name: a getter with no argument and a setter with
 * one. CodeTable's static Entries dictionary is the only field here that is shared across
 * instances.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Newtonsoft.Json;
using Zenvatix.SimplSharp;
using Zenvatix.SimplSharp.Encryption;
namespace midaLio
{
	/// <summary>
	/// Each value is set explicitly, so casts to and from int stay stable. Because Valid is 0,
	/// default(LicenceStatus) and any status field that was never set read as Valid, not
	/// NotInitialized.
	/// </summary>
	internal enum LicenceStatus
	{
		Valid = 0,
		LicenceInvalid = 1,
		BadApiKey = 2,
		InvalidProduct = 3,
		LicenceExpired = 4,
		LicenceRevoked = 5,
		NoContact = 6,
		NotInitialized = 7
	}
	/// <summary>
	/// Holds the outcome of one licence check. Until the setters run, the status is Valid (the
	/// enum's zero), RetryCount is 0, IsCached is false and Items is null.
	/// </summary>
	internal sealed class LicenceRecord
	{
		private LicenceStatus licenceStatus;
		public LicenceStatus LicenceStatus()
		{
			LicenceStatus _ = this.licenceStatus;
			return _;
		}
		public void LicenceStatus(LicenceStatus value)
		{
			this.licenceStatus = value;
		}
		private int retryCount;
		public int RetryCount()
		{
			int _ = this.retryCount;
			return _;
		}
		public void RetryCount(int value)
		{
			this.retryCount = value;
		}
		private bool isCached;
		public bool IsCached()
		{
			bool _ = this.isCached;
			return _;
		}
		public void IsCached(bool value)
		{
			this.isCached = value;
		}
		/// <summary>
		/// A DateTime field that was never set equals DateTime.MinValue, so an unset time can't be
		/// told apart from a real one by checking for null.
		/// </summary>
		private DateTime checkedAt = default(DateTime);
		public DateTime CheckedAt()
		{
			DateTime _ = this.checkedAt;
			return _;
		}
		public void CheckedAt(DateTime value)
		{
			this.checkedAt = value;
		}
		private DateTime expiresAt = default(DateTime);
		public DateTime ExpiresAt()
		{
			DateTime _ = this.expiresAt;
			return _;
		}
		public void ExpiresAt(DateTime value)
		{
			this.expiresAt = value;
		}
		/// <summary>
		/// This list is not created up front, unlike the one in MessagesResponse, so Items()
		/// returns null until the setter is called.
		/// </summary>
		private List<AuthToken> items = default(List<AuthToken>);
		public List<AuthToken> Items()
		{
			List<AuthToken> _ = this.items;
			return _;
		}
		public void Items(List<AuthToken> value)
		{
			this.items = value;
		}
	}
	/// <summary>
	/// Entries is static and has no initializer here, so it is null until some code assigns it, and
	/// every caller sees the same dictionary.
	/// </summary>
	internal sealed class CodeTable
	{
		static internal Dictionary<string, int> Entries;
	}
	/// <summary>
	/// This is the reply body holding a "messages" list.
	/// </summary>
	internal sealed class MessagesResponse
	{
		[JsonProperty("messages")]
		public List<StatusMessage> Messages
		{
			get
			{
				return this.messages;
			}
			set
			{
				this.messages = value;
			}
		}
		/// <summary>
		/// The list starts empty, so Messages is not null when "messages" is missing from the JSON.
		/// </summary>
		public MessagesResponse()
		{
			this.Messages = new List<StatusMessage>();
		}
		private List<StatusMessage> messages = default(List<StatusMessage>);
	}
	/// <summary>
	/// This is the web service reply, with an optional error code and the licence data.
	/// </summary>
	internal sealed class ApiResponse
	{
		/// <summary>
		/// Message and ErrorCode stay null when their keys are missing from the reply, because
		/// strings have no default text.
		/// </summary>
		[JsonProperty("message")]
		public string Message
		{
			get
			{
				return this.message;
			}
			set
			{
				this.message = value;
			}
		}
		private string message = default(string);
		[JsonProperty("error_code")]
		public string ErrorCode
		{
			get
			{
				return this.errorCode;
			}
			set
			{
				this.errorCode = value;
			}
		}
		private string errorCode = default(string);
		/// <summary>
		/// Data is null when "data" is missing, so check it before reading ValidTo or Count.
		/// </summary>
		[JsonProperty("data")]
		public LicenceDetails Data
		{
			get
			{
				return this.data;
			}
			set
			{
				this.data = value;
			}
		}
		private LicenceDetails data = default(LicenceDetails);
	}
	internal sealed class LicenceDetails
	{
		/// <summary>
		/// This is nullable, so a reply without "valid_to" leaves it null instead of 0.
		/// </summary>
		[JsonProperty("valid_to")]
		public long? ValidTo
		{
			get
			{
				return this.validTo;
			}
			set
			{
				this.validTo = value;
			}
		}
		private long? validTo = default(long?);
		/// <summary>
		/// Count is a plain int, so a missing "count" reads as 0, the same as an explicit zero.
		/// ValidTo behaves differently because it is nullable.
		/// </summary>
		[JsonProperty("count")]
		public int Count
		{
			get
			{
				return this.count;
			}
			set
			{
				this.count = value;
			}
		}
		private int count = default(int);
	}
	/// <summary>
	/// Each property maps to a snake_case JSON key. LicenceRecord keeps a list of these tokens in
	/// Items.
	/// </summary>
	internal sealed class AuthToken
	{
		[JsonProperty("o_auth_id")]
		public string OAuthId
		{
			get
			{
				return this.oAuthId;
			}
			set
			{
				this.oAuthId = value;
			}
		}
		private string oAuthId = default(string);
		[JsonProperty("access_token")]
		public string AccessToken
		{
			get
			{
				return this.accessToken;
			}
			set
			{
				this.accessToken = value;
			}
		}
		private string accessToken = default(string);
		/// <summary>
		/// This is nullable, so it stays null when "expires_at" is missing.
		/// </summary>
		[JsonProperty("expires_at")]
		public long? ExpiresAt
		{
			get
			{
				return this.expiresAt;
			}
			set
			{
				this.expiresAt = value;
			}
		}
		private long? expiresAt = default(long?);
		[JsonProperty("region")]
		public string Region
		{
			get
			{
				return this.region;
			}
			set
			{
				this.region = value;
			}
		}
		private string region = default(string);
	}
	/// <summary>
	/// Carries the inputs for a check. The three strings are null and both flags are false until
	/// they are set.
	/// </summary>
	internal sealed class LicenceRequest
	{
		private string licenceKey;
		public string LicenceKey()
		{
			string _ = this.licenceKey;
			return _;
		}
		public void LicenceKey(string value)
		{
			this.licenceKey = value;
		}
		private string productName;
		public string ProductName()
		{
			string _ = this.productName;
			return _;
		}
		public void ProductName(string value)
		{
			this.productName = value;
		}
		private string apiKey;
		public string ApiKey()
		{
			string _ = this.apiKey;
			return _;
		}
		public void ApiKey(string value)
		{
			this.apiKey = value;
		}
		private bool isValid;
		public bool IsValid()
		{
			bool _ = this.isValid;
			return _;
		}
		public void IsValid(bool value)
		{
			this.isValid = value;
		}
		private bool isOffline;
		public bool IsOffline()
		{
			bool _ = this.isOffline;
			return _;
		}
		public void IsOffline(bool value)
		{
			this.isOffline = value;
		}
	}
	/// <summary>
	/// Passes a status to event handlers and derives from EventArgs, so it fits the
	/// EventHandler&lt;T&gt; pattern. Level starts at 0 and Status starts at Valid.
	/// </summary>
	internal sealed class ProjectorStatusEventArgs : EventArgs
	{
		private bool isEnabled;
		public bool IsEnabled()
		{
			bool _ = this.isEnabled;
			return _;
		}
		public void IsEnabled(bool value)
		{
			this.isEnabled = value;
		}
		private bool isPending;
		public bool IsPending()
		{
			bool _ = this.isPending;
			return _;
		}
		public void IsPending(bool value)
		{
			this.isPending = value;
		}
		private int level;
		public int Level()
		{
			int _ = this.level;
			return _;
		}
		public void Level(int value)
		{
			this.level = value;
		}
		private LicenceStatus status;
		public LicenceStatus Status()
		{
			LicenceStatus _ = this.status;
			return _;
		}
		public void Status(LicenceStatus value)
		{
			this.status = value;
		}
	}
}
