/*
 * Sends one HTTP GET or POST and hands a non-blank reply body to Convertor.StringToObject, which
 * fills the out parameter html. Both public methods go through SendRequest; the returned string is
 * empty on success and holds error text otherwise, so callers test its length rather than catch
 * exceptions.
 */
using System;
using System.IO;
using System.Net;

namespace RALRAREX
{
    public static class API
    {
        public static string GetRequest<T, T1>(string url, T headers, string contentType, out T1 html) where T : class where T1 : class
        {
            return SendRequest(url, "GET", headers, contentType, null, out html);
        }
        public static string PostRequest<T, T1>(string url, T headers, string contentType, string body, out T1 html) where T : class where T1 : class
        {
            return SendRequest(url, "POST", headers, contentType, body, out html);
        }
        /// <summary>
        /// Each public property of headers becomes a request header of the same name holding the
        /// value's ToString. A null property value, or a header HttpWebRequest only allows through
        /// its own properties such as Content-Type, throws, and the exception text is returned.
        /// </summary>
        private static string SendRequest<T, T1>(string url, string method, T headers, string contentType, string body, out T1 html) where T : class where T1 : class
        {
            html = null;
            string status = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                // Content-Type is set only when there is a body, so a GET never carries one.
                if (!string.IsNullOrEmpty(body))
                {
                    request.ContentType = contentType;
                }
                if (headers != null)
                {
                    foreach (var item in typeof(T).GetProperties())
                    {
                        request.Headers[item.Name] = item.GetValue(headers, null).ToString();
                    }
                }
                if (method.ToUpper().Equals("POST"))
                {
                    using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                    {
                        streamWriter.Write(body);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                }
                // GetResponse throws WebException for error status codes, so those end in the
                // catch block with html still null; a blank body also leaves html null with an
                // empty status.
                using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (var stream = httpResponse.GetResponseStream())
                    {
                        using (var streamReader = new StreamReader(stream))
                        {
                            var result = streamReader.ReadToEnd();
                            if (!string.IsNullOrWhiteSpace(result))
                            {
                                status = Convertor.StringToObject(result, out html);
                                if (status.Length > 0)
                                {
                                    // A non-empty converter result is treated as error text and
                                    // returned along with the raw reply.
                                    status = "RALRAREX.API.SendRequest, Convert " + result + " to Object error " + status;
                                }
                            }
                            streamReader.Close();
                        }
                        stream.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
            return status;
        }
    }
}
