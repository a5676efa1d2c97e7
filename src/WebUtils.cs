using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Net.Mail;
using System.Xml.Serialization;
using System.Data;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Westwind.Tools;


namespace Westwind.WebConnection
{
	public class WebUtils
	{
        /// <summary>
        /// Resolves a url that starts with ~ into a fully qualified
        /// url with CrLf path info.
        /// </summary>
        /// <param name="originalUrl"></param>
        /// <returns></returns>
        public static string ResolveUrl(RequestContext context, string originalUrl)
        {
            // A null context returns the URL unchanged, and a null URL returns null.
            if (context == null)
                return originalUrl;

            if (originalUrl == null)
                return null;

            if (originalUrl.StartsWith("~"))
            {
                // Slashes after "~" are trimmed, so VirtualDirectory supplies the separator. For
                // example, "/app/" with "~/page.wc" gives "/app/page.wc".
                return App.Configuration.VirtualDirectory + originalUrl.Substring(1).TrimStart('/');
            }
            else
                return originalUrl;
        }



        /// <summary>
        /// Resolves the full server URL from server  and file url
        /// That is the current absolute Url with, protocol, domain and port.
        ///
        /// Note:
        /// Because we use CrLf in IIS may need to specify a serverUrl since the
        /// client URL may be saying CrLf. IF you care about the path specify the serverUrl!
        /// </summary>
        /// <param name="serverUrl">Optional serverUr. If none assumes current url</param>
        /// <param name="forceHttps">Forces a URL to HTTPS if available. Determined from either the require
        /// SSL switch OR if the current URL is SSL</param>
        public static string ResolveServerUrl(RequestContext context, string serverUrl, bool forceHttps)
        {
            // *** Is it already an absolute Url?
            if (serverUrl.Contains("://"))
            {
                // ** Do nothing - already fully qualified
            }
            else
            {
                // *** Fix up image path for StartupPath
                var appUrl = ResolveUrl(context, serverUrl);

                Uri url = context.GetRequestUri();

                // *** Var is now set to full URL
                serverUrl = url.GetLeftPart(UriPartial.Authority);
                serverUrl += appUrl;
            }

            if (forceHttps)
                serverUrl = serverUrl.Replace("http://", "https://");

            return serverUrl;
        }



        /// <summary>
        /// Populates an user object's properties from the Request.Form collection.
        /// Requires that the form POST variables match the exact property name.
        /// This method uses Reflection to walk the form vars and the target object's properties
        /// and then matches those up assigning the results.
        /// </summary>
        /// <param name="Target">The target object to be populated</param>
        public static void FormVarsToObject(object Target, string FormVarPrefix, HttpContext context)
        {
            if (FormVarPrefix == null)
                FormVarPrefix = "";

            HttpRequest Request = context.Request;

            // *** Retrieve an array of field and property members on the form
            MemberInfo[] Members = Target.GetType().FindMembers(MemberTypes.Field | MemberTypes.Property,
                                                                BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public, null,
                                                                null);

            // Only public instance fields and properties are considered, and a member matches the
            // form key of prefix plus its name.
            foreach (MemberInfo Member in Members)
            {
                string Name = Member.Name;
                FieldInfo loField = null;
                PropertyInfo loProperty = null;
                Type PropertyType = null;

                if (Member.MemberType == MemberTypes.Field)
                {
                    loField = (FieldInfo)Member;
                    PropertyType = loField.FieldType;
                }
                else
                {
                    loProperty = (PropertyInfo)Member;
                    PropertyType = loProperty.PropertyType;
                }

                // *** Handle Null request vars - only boolean handled!
                string lcValue = Request.Form[FormVarPrefix + Name];
                // A missing form key gives null. A missing bool becomes false, which covers
                // unchecked checkboxes. Other missing members keep their current value.
                if (lcValue == null)
                {
                    // *** got a null value assignment - booleans are set to false,
                    // *** everything else is skipped
                    if (PropertyType == typeof(bool))
                        lcValue = "false";
                    else
                        continue;
                }

                object oLoValue = wwUtils.StringToTypedValue(lcValue, PropertyType);
                if (oLoValue == null)
                    continue;

                // *** Assign the value to the property
                try
                {
                    // Assignment failures, such as read-only properties or mismatched types, are
                    // ignored so the remaining members still get set.
                    if (Member.MemberType == MemberTypes.Field)
                        loField.SetValue(Target, oLoValue);
                    else
                        loProperty.SetValue(Target, oLoValue, null);
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Updates a data row from form variables posted.
        /// </summary>
        /// <param name="loRow"></param>
        /// <param name="Prefix"></param>
        public static bool FormVarsToDataRow(HttpRequest request, DataRow loRow, string Prefix)
        {
            if (Prefix == null)
                Prefix = "";

            DataColumnCollection loFields = loRow.Table.Columns;
            int x;

            string lvValue;

            // *** Update the fields from the posted form values
            for (x = 0; x < loFields.Count; x++)
            {
                string lcName = loFields[x].ColumnName;
                string lcType = loFields[x].DataType.Name;
                

                // Only the first value of a repeated form key is used. Columns with no form value
                // keep their current value.
                lvValue = request.Form[Prefix + lcName].FirstOrDefault();

                // Dispatch is on the column type name, so any type not listed, for example Guid,
                // throws. Convert throws on unparsable input, so earlier columns may already be
                // updated.
                if (lvValue != null)
                {
                    // *** Special handling for various data types
                    if (lcType == "String")
                        loRow[lcName] = lvValue;
                    else if (lcType == "Int16")
                        loRow[lcName] = Convert.ToInt16(lvValue);
                    else if (lcType == "Int32")
                        loRow[lcName] = Convert.ToInt32(lvValue);
                    else if (lcType == "Int64")
                        loRow[lcName] = Convert.ToInt64(lvValue);
                    else if (lcType == "Byte")
                        loRow[lcName] = Convert.ToByte(lvValue);
                    else if (lcType == "Decimal")
                        loRow[lcName] = Convert.ToDecimal(lvValue);
                    else if (lcType == "Double")
                        loRow[lcName] = Convert.ToDouble(lvValue);
                    else if (lcType == "Boolean")
                    {
                        // "on", "true" and "1" in any case give true, and any other posted value
                        // gives false.
                        string tlValue = lvValue.ToLower();
                        if (tlValue == "on" || tlValue == "true" || tlValue == "1")
                            loRow[lcName] = true;
                        else
                            loRow[lcName] = false;
                    }
                    else if (lcType == "DateTime")
                    {
                        loRow[lcName] = Convert.ToDateTime(lvValue);
                    }
                    else
                        throw (new Exception("Field Type not Handled in FormVarsToDataRow"));
                }
            }

            return true;
        }

        /// <summary>
        /// Sets output headers to ensure reload of the page doesn't come from server
        /// </summary>
        public static void ForceReload(HttpContext context)
        {
            HttpResponse Response = context.Response;
            // Headers.Add throws if the header is already present, so call this once per response,
            // before the body starts.
            Response.Headers.Add("Expires", "0");
            Response.Headers.Add("Pragma", "no-cache");  // ** For SSL hits
            Response.Headers.Add("Cache-Control", "no-cache, must-revalidate");  // for 1.1 browsers
        }

        /// <summary>
        /// Returns a Url base from a given URL that points to a URL 
        /// file rather than a URL path.
        /// 
        /// Extracts everything up until the last slash (/);
        /// </summary>
        /// <returns></returns>
        public static string GetUrlPath(string url)
        {
            // "/a/b/c.wc" gives "/a/b/". A URL whose only slash is at index 0, or that has none,
            // gives "/".
            int lnAt = url.LastIndexOf("/");
            if (lnAt > 0)
                return url.Substring(0, lnAt + 1);

            return "/";
        }

                
		/// <summary>
		/// Checks to see whether the current request supports GZIp Encoding
		/// </summary>
		/// <returns></returns>
		public static bool IsGZipSupported(HttpContext context)
		{
            string AcceptEncoding = context.Request.Headers["Accept-Encoding"];

			if (!string.IsNullOrEmpty( AcceptEncoding ) )
			{
				// This is a plain substring test, so q-values are not considered.
				if ( AcceptEncoding.Contains("gzip") ) 
					return true;
			}
			return false;
		}


        public static string TextListToHtmlList(string Text)
        {
            // The text is split on '\r' only, so with CRLF text every item after the first keeps a
            // leading '\n'. Parts that are just "\n" are skipped. For example, "a\r\nb" gives
            // "<ul><li>a</li>\r\n<li>\nb</li>\r\n</ul>".
            string[] parts = Text.Split(new char[] {'\r'},StringSplitOptions.RemoveEmptyEntries);
            var sb = new System.Text.StringBuilder();
            foreach (string part in parts)
            {
                if (part == "\n")
                    continue;
                sb.Append("<li>" + part + "</li>\r\n");
            }
            sb.Append("</ul>");

            return "<ul>" + sb.ToString();
        }
    }
}
