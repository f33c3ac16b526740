/*
 * String helpers for form-style URL encoding and decoding, plus Nancy helpers that copy cookies
 * between responses and stream a response body lazily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Nancy;
using Octopus.Platform.Web.Security;


namespace Octopus.Platform.Web
{
    public static class Extensions
    {
        public static string UrlEncode(this string input)
        {
            // Escapes with Uri.EscapeDataString, turns %20 into +, then lowercases the hex digits
            // in each escape; for example "a b/c" becomes "a+b%2fc".
            return Regex.Replace(Uri.EscapeDataString(input).Replace("%20", "+"), "(%[0-9A-F][0-9A-F])", c => c.Value.ToLower());
        }
        
        public static string UrlDecode(this string input)
        {
            // Turns + back into %20 before unescaping, so a literal plus must arrive as %2B or %2b
            // to survive.
            return Uri.UnescapeDataString(input.Replace("+", "%20"));
        }

        public static TResponse WithCookies<TResponse>(this TResponse response, Response source) 
            where TResponse : Response
        {
            // A null source or a null cookie collection leaves the response unchanged; the same
            // instance is returned for chaining.
            if (source != null && source.Cookies != null)
            {
                foreach (var cookie in source.Cookies)
                {
                    response.WithCookie(cookie);
                }
            }
            
            return response;
        }

        public static Response AsBytes(this IResponseFormatter responseFormatter, Func<Stream> getContentStream, string contentType)
        {
            return new Response
            {
                ContentType = contentType,
                Contents =
                    output =>
                    {
                        // The stream factory runs only when Nancy writes the body, and the stream
                        // is disposed once copying finishes.
                        using (var rawStream = getContentStream())
                        {
                            rawStream.CopyTo(output);
                        }
                    }
            };
        }
    }
}
