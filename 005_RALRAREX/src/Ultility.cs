/*
 * Sends HTTP requests with JSON, multipart form, URL-encoded or binary bodies, reserves a slot in
 * a file store and uploads or downloads files. Every public call reports failure through its
 * returned string, and an empty string means success; the response body, cookies, parsed object or
 * stream come back through out parameters. The token-based JSON overloads all funnel into
 * CallApiRawINOUTCookies, and every request builder hands its prepared request to WebResponse,
 * which reads the body and turns HTTP errors into "StatusCode: body" text. Several calls change
 * process-wide ServicePointManager settings, which then apply to every later request.
 */
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;

namespace RALRAREX
{
    public static class Ultility
    {
        public static string NewSeaweedAssign(string seaweedSever, out Seaweed sea, string collection = "", int count = 0, int ttl = 0)
        {
            // Assigned before any return, so on the early returns callers get an empty Seaweed
            // rather than null.
            sea = new Seaweed();
            if (string.IsNullOrEmpty(seaweedSever))
            {
                return "Chưa có cấu hình SeaweedLink";
            }
            string ttlFormat = ttl == 0 ? "" : "?ttl=" + ttl + "m";

            string countStr = count > 0 ? string.Format("count={0}", count) : "";
            if (!string.IsNullOrEmpty(collection))
            {
                collection = "&collection=" + collection;
            }
            string url = seaweedSever + ttlFormat + (string.IsNullOrEmpty(ttlFormat) ? "?" : "&") + countStr + collection;
            // Synchronous GET with no token or body; a non-empty result is error text, returned
            // with the url appended so the failing address can be traced.
            string rs = CallApiRaw(true, url, "GET", "", "", out string dataWSResponse);
            if (rs.Length > 0)
            {
                return "CallApiRaw GetSeaweedAssign: " + rs + ". " + url;
            }
            rs = Convertor.JsonToObject(dataWSResponse, out sea);
            if (rs.Length > 0)
            {
                return rs;
            }
            // Adds a scheme when the reply gives a bare host and port, so the url can be used
            // directly as a request address; a url that already begins with "http", including
            // https, is kept as it is.
            if (!sea.url.StartsWith("http"))
            {
                sea.url = "http://" + sea.url;
            }
            return "";
        }

        /// <summary>
        /// Plain JSON call with optional outgoing cookies; the response cookies are discarded.
        /// </summary>
        public static string CallApiRaw(bool isSynchronous, string urlAPI, string sMethod, string token, string sbody, out string dataWSResponse, List<Cookie> lstCookies = null)
        {
            return CallApiRawINOUTCookies(isSynchronous, urlAPI, sMethod, token, sbody, out dataWSResponse, out CookieCollection oCookies, lstCookies);
        }

        /// <summary>
        /// Same call with a caller-chosen timeout in milliseconds, defaulting to 600000 (ten
        /// minutes) rather than 25000; no cookies are sent.
        /// </summary>
        public static string CallApiRawWithTimeOut(bool isSynchronous, string urlAPI, string sMethod, string token, string sbody, out string dataWSResponse, int Timeout = 600000)
        {
            return CallApiRawINOUTCookies(isSynchronous, urlAPI, sMethod, token, sbody, out dataWSResponse, out CookieCollection oCookies, null, Timeout);
        }

        /// <summary>
        /// Hands the response cookies back so a caller can replay a session through the overload
        /// that also takes lstCookies.
        /// </summary>
        public static string CallApiRawGetCookies(bool isSynchronous, string urlAPI, string sMethod, string token, string sbody, out string dataWSResponse, out CookieCollection oCookies)
        {
            return CallApiRawINOUTCookies(isSynchronous, urlAPI, sMethod, token, sbody, out dataWSResponse, out oCookies);
        }

        public static string CallApiRawGetCookies(bool isSynchronous, string urlAPI, string sMethod, string token, string sbody, List<Cookie> lstCookies, out string dataWSResponse, out CookieCollection oCookies)
        {
            return CallApiRawINOUTCookies(isSynchronous, urlAPI, sMethod, token, sbody, out dataWSResponse, out oCookies, lstCookies);
        }

        #region private

        // lstCookies: cookies sent on to the server
        private static string CallApiRawINOUTCookies(bool isSynchronous, string urlAPI, string sMethod, string token, string sbody, out string dataWSResponse, out CookieCollection oCookies, List<Cookie> lstCookies = null, int Timeout = 25000)
        {
            // Both outputs start empty, so every path, including exceptions and the asynchronous
            // branch, leaves them defined; oCookies stays null unless a response is read.
            dataWSResponse = "";
            oCookies = null;
            try
            {
                // These settings are global to the AppDomain and allow only TLS 1.2 for HTTPS.
                // CallApiRawUrlEncoded sets Expect100Continue back to false, so whichever ran last
                // decides that value.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);

                request.Timeout = Timeout;
                request.Method = sMethod;
                request.ContentType = "application/json";

                // HttpWebRequest fills the response Cookies from Set-Cookie headers only when a
                // container is set; without this line oCookies would always be empty.
                request.CookieContainer = new CookieContainer();
                // Redirects are not followed, so a 3xx reply is read and returned as it is,
                // together with any cookies it sets.
                request.AllowAutoRedirect = false;
                if (lstCookies != null && lstCookies.Count > 0)
                {
                    lstCookies.ForEach(r => request.TryAddCookie(r));
                }
                // The token is sent verbatim, so any scheme prefix such as "Bearer " must already
                // be part of it.
                if (!string.IsNullOrEmpty(token)) request.Headers.Add("Authorization", token);

                // Only POST and PUT write sbody, and other methods ignore it. A null sbody makes
                // GetBytes throw, and that comes back as the error string.
                if (sMethod == "POST" || sMethod == "PUT")
                {
                    byte[] requestData = System.Text.Encoding.UTF8.GetBytes(sbody);
                    Stream requestStream = request.GetRequestStream();
                    requestStream.Write(requestData, 0, requestData.Length);
                    requestStream.Close();
                }

                // Starts the request and returns "" at once. The response, its status and any
                // failure are never reported, and dataWSResponse stays empty.
                if (!isSynchronous)
                {
                    Task.Factory.FromAsync((cb, state) => request.BeginGetResponse(cb, state),
                                    asyncResult => request.EndGetResponse(asyncResult).Dispose(),
                                    null);
                    return "";
                }

                return WebResponse(request, out dataWSResponse, out oCookies);
            }
            catch (Exception ex)
            {
                // Message, inner exception and stack trace are flattened into one string; callers
                // can detect failure only by a non-empty result.
                return ex.Message + string.Format(". Inner: {0}. Stacktrace: {1}", ex.InnerException, ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends arbitrary headers instead of a token. It leaves ServicePointManager untouched and
        /// creates a cookie container only when cookies are passed.
        /// </summary>
        public static string CallApiRaw(string urlAPI, string sMethod, Dictionary<string, string> headers, string sbody, out string dataWSResponse, List<Cookie> lstCookies = null)
        {
            dataWSResponse = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);
                request.Timeout = 25000;
                request.Method = sMethod;
                request.ContentType = "application/json";
                if (lstCookies != null && lstCookies.Count > 0)
                {
                    lstCookies.ForEach(r => request.TryAddCookie(r));
                }
                if (headers != null && headers.Count > 0)
                {
                    foreach (string key in headers.Keys)
                    {
                        // HttpWebRequest throws for restricted headers such as Content-Type or
                        // Content-Length, which it accepts only through its properties; that
                        // exception becomes the returned error string.
                        request.Headers.Add(key, headers[key]);
                    }
                }
                if (sMethod == "POST" || sMethod == "PUT")
                {
                    byte[] requestData = System.Text.Encoding.UTF8.GetBytes(sbody);
                    Stream requestStream = request.GetRequestStream();
                    requestStream.Write(requestData, 0, requestData.Length);
                    requestStream.Close();
                }
                return WebResponse(request, out dataWSResponse, out CookieCollection oCookies);
            }
            catch (Exception ex)
            {
                return ex.Message + string.Format(". Inner: {0}. Stacktrace: {1}", ex.InnerException, ex.StackTrace);
            }
        }

        public static string CallApiRaw(string urlAPI, string sMethod, Dictionary<string, string> formData, out string dataWSResponse, List<Cookie> lstCookies = null)
        {
            dataWSResponse = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);
                request.Timeout = 25000;
                request.Method = sMethod;

                if (lstCookies != null && lstCookies.Count > 0)
                {
                    lstCookies.ForEach(r => request.TryAddCookie(r));
                }

                // Content-Type, including the generated boundary, and the length are read from
                // this form, so the headers agree with the bytes written later.
                MultipartFormDataContent form = new MultipartFormDataContent();
                if (formData != null && formData.Count > 0)
                {
                    foreach (var pair in formData)
                    {
                        form.Add(new StringContent(pair.Value), pair.Key);
                    }
                }
                request.ContentType = form.Headers.ContentType.ToString();
                request.ContentLength = form.Headers.ContentLength.Value;
                if (sMethod == "POST" || sMethod == "PUT")
                {
                    // Blocks on Result to serialize the whole form into memory before writing it.
                    var result = form.ReadAsByteArrayAsync().Result;
                    Stream requestStream = request.GetRequestStream();
                    requestStream.Write(result, 0, result.Length);
                    requestStream.Close();
                }
                return WebResponse(request, out dataWSResponse, out CookieCollection oCookies);
            }
            catch (Exception ex)
            {
                return ex.Message + string.Format(". Inner: {0}. Stacktrace: {1}", ex.InnerException, ex.StackTrace);
            }
        }

        //application/x-www-form-urlencoded
        public static string CallApiRawUrlEncoded(string urlAPI, string sMethod, string requestData, out string dataWSResponse, List<Cookie> lstCookies = null)
        {
            dataWSResponse = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);
                request.Timeout = 25000;
                request.Method = sMethod;
                request.ContentType = "application/x-www-form-urlencoded";
                if (lstCookies != null && lstCookies.Count > 0)
                {
                    lstCookies.ForEach(r => request.TryAddCookie(r));
                }
                // Changes the process-wide default for later requests as well, while
                // CallApiRawINOUTCookies and UploadFileSeaweed set it back to true.
                ServicePointManager.Expect100Continue = false;//https://stackoverflow.com/questions/566437/http-post-returns-error-417-expectation-failed-c-sharp
                // requestData must not be null, because GetBytes throws on null. The body is
                // written whatever sMethod is, and ContentLength is the UTF-8 byte count, which
                // can exceed the character count for non-ASCII text.
                byte[] sentData = Encoding.UTF8.GetBytes(requestData);
                if (sentData != null)
                {
                    request.ContentLength = sentData.Length;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(sentData, 0, sentData.Length);
                    }
                }
                return WebResponse(request, out dataWSResponse, out CookieCollection oCookies);
            }
            catch (Exception ex)
            {
                return ex.Message + string.Format(". Inner: {0}. Stacktrace: {1}", ex.InnerException, ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes byteArr as application/octet-stream for POST and PUT. It follows the JSON
        /// version's token, asynchronous and error-string behaviour, but sets no
        /// ServicePointManager options and no cookie container.
        /// </summary>
        public static string CallApiRaw(bool isSynchronous, string urlAPI, string sMethod, string token, byte[] byteArr, out string dataWSResponse, List<Cookie> lstCookies = null)
        {
            dataWSResponse = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);
                request.Timeout = 25000;
                request.Method = sMethod;
                request.ContentType = "application/octet-stream";
                if (lstCookies != null && lstCookies.Count > 0)
                {
                    lstCookies.ForEach(r => request.TryAddCookie(r));
                }
                if (!string.IsNullOrEmpty(token)) request.Headers.Add("Authorization", token);

                if (sMethod == "POST" || sMethod == "PUT")
                {
                    Stream requestStream = request.GetRequestStream();
                    requestStream.Write(byteArr, 0, byteArr.Length);
                    requestStream.Close();
                }

                if (!isSynchronous)
                {
                    Task.Factory.FromAsync((cb, state) => request.BeginGetResponse(cb, state),
                                    asyncResult => request.EndGetResponse(asyncResult).Dispose(),
                                    null);
                    return "";
                }

                return WebResponse(request, out dataWSResponse, out CookieCollection oCookies);
            }
            catch (Exception ex)
            {
                return ex.Message + string.Format(". Inner: {0}. Stacktrace: {1}", ex.InnerException, ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads the whole body as text and returns "" on success. An HTTP error status makes
        /// GetResponse throw a WebException; when that exception carries a response, the result
        /// becomes, for example, "NotFound: {body}" and strRes stays empty, so the server's error
        /// text reaches callers only through the return value. When there is no response, as on a
        /// timeout or a DNS failure, the message, inner exception and stack trace are returned
        /// instead.
        /// </summary>
        private static string WebResponse(HttpWebRequest request, out string strRes, out CookieCollection cookies)
        {
            strRes = "";
            cookies = null;
            try
            {
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        StreamReader streamReader = new StreamReader(stream);
                        strRes = streamReader.ReadToEnd();
                        streamReader.Close();
                        stream.Close();
                        // Cookies are taken while the response is still open, before the using
                        // blocks dispose it.
                        cookies = httpWebResponse.Cookies;
                    }
                }
            }
            catch (WebException webExcp)
            {
                // If you reach this point, an exception has been  caught.
                if (webExcp.Response != null)
                {
                    using (WebResponse response = webExcp.Response)
                    {
                        HttpWebResponse httpResponse = (HttpWebResponse)response;
                        if (httpResponse == null)
                        {
                            return webExcp.Message;
                        }
                        using (Stream data = response.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            string text = reader.ReadToEnd();
                            return string.Format("{0}: {1}", httpResponse.StatusCode, text);
                        }
                    }
                }
                else
                {
                    // No response was received. The original  exception will suffice.
                    return webExcp.Message + string.Format(". Inner: {0}. Stacktrace: {1}", webExcp.InnerException, webExcp.StackTrace);
                }
            }
            return "";
        }

        #endregion private

        /// <summary>
        /// Rewinds the stream to position 0, so it must be seekable, then posts it as a multipart
        /// part named "upload" and parses the JSON reply into an ExpandoObject. Disposing the
        /// multipart content also disposes the caller's stream, so that stream cannot be reused
        /// after this call.
        /// </summary>
        public static string UploadFileSeaweed(Stream stream, string fileName, string url, out object result)
        {
            result = null;
            try
            {
                if (!url.StartsWith("http"))
                {
                    url = "http://" + url;
                }
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Accept.Clear();
                // A missing name becomes "noname", so the filename sent with the part is never
                // empty.
                fileName = string.IsNullOrEmpty(fileName) ? "noname" : fileName;
                stream.Seek(0, SeekOrigin.Begin);
                using (var content = new MultipartFormDataContent())
                {
                    var fileContent = new StreamContent(stream);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    fileContent.Headers.Add("Content-Disposition", "form-data; name=\"import\"; filename=\"" + fileName + "\"");
                    content.Add(fileContent, "upload", fileName);
                    // Blocks on Result, so failures arrive wrapped in an AggregateException, whose
                    // message appears in the returned text.
                    var postResult = client.PostAsync(url, content).Result;
                    // The reply is parsed before the status check. On an error status, result may
                    // already hold the server's JSON while the method returns exception text; a
                    // reply that is not JSON throws here first.
                    result = postResult.Content.ReadAsAsync<ExpandoObject>().Result;
                    postResult.EnsureSuccessStatusCode();
                }
            }
            catch (Exception exception)
            {
                return string.Format("[UploadFileSeaweed] error, Message: {0}, StackTrace: {1}, InnerException: {2}, url: {3}", exception.Message, exception.StackTrace, exception.InnerException, url);
            }
            return "";
        }

        /// <summary>
        /// Hands back the open response stream, which the caller must read and dispose, since the
        /// response is not disposed here. On failure stream stays null; an HTTP error status comes
        /// back as the exception message only, without the body that WebResponse would include.
        /// </summary>
        public static string DownloadFile(string urlAPI, string token, out Stream stream)
        {
            stream = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAPI);
                request.Timeout = 25000;
                if (!string.IsNullOrEmpty(token)) request.Headers.Add("Authorization", token);
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (request.ContentLength > 0)
                {
                    response.ContentLength = request.ContentLength;
                }
                stream = response.GetResponseStream();
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message + string.Format(". Inner: {0}. Stacktrace: {1}", ex.InnerException, ex.StackTrace);
            }
        }
        /// <summary>
        /// Extension used by every request builder; it creates a container on demand.
        /// CookieContainer.Add throws when a cookie has no Domain, and the calling method then
        /// returns that as its error string.
        /// </summary>
        public static bool TryAddCookie(this HttpWebRequest httpRequest, Cookie cookie)
        {
            if (httpRequest == null)
                return false;

            if (httpRequest.CookieContainer == null)
                httpRequest.CookieContainer = new CookieContainer();

            httpRequest.CookieContainer.Add(cookie);
            return true;
        }
    }
}
