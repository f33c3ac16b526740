/*
 * Typed access to the Content-Length and Content-Type response headers; it mirrors the request
 * header class.
 */
namespace Pipefish.Transport.SecureTcp
{
	public class ResponseHeaders
		: HeaderDictionary
	{
		public long? ContentLength
		{
			get { return GetInt64(Names.ContentLength); }
			set { this[Names.ContentLength] = value.ToString(); }
		}
		public string ContentType
		{
			get { return Get(Names.ContentType); }
			set { this[Names.ContentType] = value; }
		}

		/// <summary>
		/// Its own copy of the key names, so getters and setters read and write the same entries.
		/// </summary>
		public static class Names
		{
			public const string ContentLength = "Content-Length";
			public const string ContentType = "Content-Type";
		}
	}
}
