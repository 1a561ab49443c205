/*
 * Reads values from an ASP.NET request, either from the posted form or from the query string, and
 * parses them into strings, ints, longs or GUIDs. Each reader returns an error text, empty on
 * success, and passes the value through an out parameter. On failure that parameter keeps its
 * default of 0, null or Guid.Empty. The form readers share GetStringFromRequestForm, and each
 * HttpContext overload of GetValueFromRequest forwards to its HttpRequest overload.
 * GetClientIpAddress finds the caller's address on a Web API request message.
 */
using System;
using System.Net.Http;
using System.Web;

namespace RALRAREX {

public static class WebHelper {
	public static string GetStringFromRequestForm(HttpContext context, string key, out string str) {
		str = "";
		try {
			if (string.IsNullOrWhiteSpace(key)) return "key is null or empty @JObjectToString";
			if (context == null) return "HttpContext.Current = null";
			HttpRequest request = context.Request;
			if (request == null) return "current.Request = null";
			if (request.Form == null) return "request.Form = null";
			// A missing field is reported here with its key in the text, so the number and GUID
			// form readers never parse null.
			if (request.Form[key] == null) return string.Format("form[key] is null (key: {0})", key);
			str = request.Form[key];
		}
		catch (Exception ex) {
			return ex.ToString();
		}
		return "";
	}

	public static string GetNumberFromRequestForm(HttpContext context, string key, out int number) {
		number = 0;
		try {
			string err = GetStringFromRequestForm(context, key, out string str);
			if (err.Length > 0) return err;
			// int.Parse fails on text such as "1.5" or "3000000000". The exception text is
			// returned and number stays 0.
			number = int.Parse(str);
			return "";
		}
		catch (Exception ex) {
			return ex.ToString();
		}
	}

	public static string GetGuidFromRequestForm(HttpContext context, string key, out Guid guid) {
		guid = Guid.Empty;
		try {
			string err = GetStringFromRequestForm(context, key, out string str);
			if (err.Length > 0) return err;
			guid = Guid.Parse(str);
			return "";
		}
		catch (Exception ex) {
			return ex.ToString();
		}
	}

	public static string GetValueFromRequest(HttpContext context, string key, out long v) {
		v = 0;
		if (context == null) return "context == null";
		return GetValueFromRequest(context.Request, key, out v);
	}

	public static string GetValueFromRequest(HttpRequest request, string key, out long v) {
		v = 0;
		try {
			// A missing key gives null, which long.Parse rejects with an exception, and the text
			// of that exception becomes the returned message.
			v = long.Parse(request.QueryString[key]);
		}
		catch (Exception ex) {
			return ex.ToString();
		}
		return "";
	}

	public static string GetValueFromRequest(HttpContext context, string key, out int v) {
		v = 0;
		if (context == null) return "context == null";
		return GetValueFromRequest(context.Request, key, out v);
	}

	public static string GetValueFromRequest(HttpRequest request, string key, out int v) {
		v = 0;
		try {
			v = int.Parse(request.QueryString[key]);
		}
		catch (Exception ex) {
			return ex.ToString();
		}
		return "";
	}

	public static string GetValueFromRequest(HttpContext context, string key, out string v) {
		v = null;
		if (context == null) return "context == null";
		return GetValueFromRequest(context.Request, key, out v);
	}

	public static string GetValueFromRequest(HttpRequest request, string key, out string v) {
		v = null;
		try {
			v = request.QueryString[key].ToString();
		}
		catch (Exception ex) {
			return ex.ToString();
		}
		return "";
	}

	public static string GetValueFromRequest(HttpContext context, string key, out Guid v) {
		v = Guid.Empty;
		if (context == null) return "context == null";
		return GetValueFromRequest(context.Request, key, out v);
	}

	public static string GetValueFromRequest(HttpRequest request, string key, out Guid v) {
		v = Guid.Empty;
		try {
			v = Guid.Parse(request.QueryString[key].ToString());
		}
		catch (Exception ex) {
			return ex.ToString();
		}
		return "";
	}


	/// <summary>
	/// Looks first for an HttpContext stored under MS_HttpContext, then for a WCF remote endpoint
	/// property, and reads the address through dynamic binding. Returns null when neither property
	/// is present.
	/// </summary>
	public static string GetClientIpAddress(this HttpRequestMessage request) {
		if (request.Properties.ContainsKey("MS_HttpContext")) {
			dynamic ctx = request.Properties["MS_HttpContext"];
			if (ctx != null) {
				return ctx.Request.UserHostAddress;
			}
		}

		if (request.Properties.ContainsKey("System.ServiceModel.Channels.RemoteEndpointMessageProperty")) {
			dynamic remoteEndpoint = request.Properties["System.ServiceModel.Channels.RemoteEndpointMessageProperty"];
			if (remoteEndpoint != null) {
				return remoteEndpoint.Address;
			}
		}

		return null;
	}
}
}
