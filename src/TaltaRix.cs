/*
 * Exposes an HTTP client to COM callers by wrapping HttpWebRequest. SetProxy and SetUserAgent
 * store settings in fields that RequestData applies to each later request. RequestData sends one
 * request and keeps the response object, its raw bytes and its decoded text in fields.
 * GetResponseHeader, getAllResponseHeaders, ResponseBody and SaveToFileWHR then read those fields.
 * Failures come back as text starting with "ERROR:" rather than as exceptions.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace TaltaRix
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid(TaltaRix.ClassId)]
    [ComClass(TaltaRix.ClassId, TaltaRix.InterfaceId, TaltaRix.EventsId)]
    public partial class TaltaRix : TaltaRix._TaltaRix
    {
        /// <summary>
        /// Every request made through this instance shares one cookie container, so cookies set by
        /// one response are sent on later requests.
        /// </summary>
        public TaltaRix()
        {
            this.tempCookies = new CookieContainer();
        }

        /// <summary>
        /// The DispId numbers give each member a fixed identity for late-bound COM callers.
        /// </summary>
        [Guid(TaltaRix.InterfaceId)]
        [ComVisible(true)]
        public interface _TaltaRix
        {
            [DispId(1)]
            void SetProxy(string vURL, string vUID, string vPWD);

            [DispId(2)]
            void SetUserAgent(string vUserAgent);

            [DispId(3)]
            string RequestData(long vTimeOut, string vMethod, string vURL, bool Async, string vContentType, string mRefererWHR, byte[] vData);

            [DispId(4)]
            string GetResponseHeader(string vHName);

            [DispId(5)]
            void SaveToFileWHR(string vFlNm);

            [DispId(6)]
            string ResponseBody();

            [DispId(7)]
            string getAllResponseHeaders();

            [DispId(8)]
            string Abort();
        }

        /// <summary>
        /// An empty URL falls back to the system proxy. A user or password given explicitly wins,
        /// even if the other is empty: SetProxy("", "u", "") uses the system proxy with
        /// NetworkCredential("u", ""). With no credentials given, only an explicit URL gets the
        /// default network credentials.
        /// </summary>
        public void SetProxy(string vURL, string vUID, string vPWD)
        {
            if (!string.IsNullOrEmpty(vURL))
            {
                this.MyProxy = new WebProxy(new Uri(vURL));
            }
            else
            {
                this.MyProxy = WebRequest.GetSystemWebProxy();
            }
            if (!string.IsNullOrEmpty(vUID) || !string.IsNullOrEmpty(vPWD))
            {
                this.MyProxy.Credentials = new NetworkCredential(vUID, vPWD);
                return;
            }
            if (!string.IsNullOrEmpty(vURL))
            {
                this.MyProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
        }

        public void SetUserAgent(string vUserAgent)
        {
            this.mUserAgentWHR = vUserAgent;
        }

        /// <summary>
        /// vTimeOut is in milliseconds. The checked cast throws for values above int.MaxValue, such
        /// as 3000000000, and the catch turns that into an ERROR string.
        /// </summary>
        public string RequestData(long vTimeOut, string vMethod, string vURL, bool Async, string vContentType, string mRefererWHR, byte[] vData)
        {
            string result;
            try
            {
                this.req = (HttpWebRequest)WebRequest.Create(vURL);
                this.req.Method = vMethod;
                this.req.Timeout = checked((int)vTimeOut);
                this.req.CookieContainer = this.tempCookies;
                // If SetProxy was never called, the request keeps the default proxy.
                if (this.MyProxy != null)
                {
                    this.req.Proxy = this.MyProxy;
                }
                this.req.UserAgent = this.mUserAgentWHR;
                this.req.Referer = mRefererWHR;
                this.req.ContentType = vContentType;
                // A null or empty vData sends no body.
                if (vData != null && vData.Length > 0)
                {
                    using (Stream requestStream = this.req.GetRequestStream())
                    {
                        requestStream.Write(vData, 0, vData.Length);
                    }
                }
                if (Async)
                {
                    // Timeout does not govern asynchronous calls, so the wait is bounded here.
                    IAsyncResult asyncResult = this.req.BeginGetResponse(null, null);
                    // After Abort, EndGetResponse throws, so a timed-out wait ends in the catch.
                    if (!asyncResult.AsyncWaitHandle.WaitOne(checked((int)vTimeOut)))
                    {
                        this.req.Abort();
                    }
                    this.resp = (HttpWebResponse)this.req.EndGetResponse(asyncResult);
                }
                else
                {
                    this.resp = (HttpWebResponse)this.req.GetResponse();
                }
                // The whole body is buffered into RespBytes before decoding, so SaveToFileWHR
                // writes the exact bytes received.
                using (Stream responseStream = this.resp.GetResponseStream())
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        responseStream.CopyTo(memoryStream);
                        this.RespBytes = memoryStream.ToArray();
                    }
                }
                Encoding encoding = Encoding.UTF8;
                // InStr is 1-based, returns 0 when absent, and compares case-insensitively here.
                // For example, "text/html; Charset=ISO-8859-1" selects ISO-8859-1. An unknown
                // charset name throws and ends in the catch.
                if (Strings.InStr(this.resp.ContentType, "charset", CompareMethod.Text) > 0)
                {
                    encoding = Encoding.GetEncoding(this.resp.CharacterSet);
                }
                this.RespBody = encoding.GetString(this.RespBytes);
                result = this.RespBody;
            }
            catch (Exception ex)
            {
                // These calls set and then clear the Visual Basic Err state. If the failure comes
                // before the response is assigned, resp, RespBytes and RespBody keep the values
                // from the previous call.
                ProjectData.SetProjectError(ex);
                result = "ERROR:" + ex.ToString();
                ProjectData.ClearProjectError();
            }
            return result;
        }

        public string GetResponseHeader(string vHName)
        {
            // An absent header gives empty text; this throws before any response exists.
            return this.resp.Headers[vHName] ?? "";
        }

        /// <summary>
        /// Writes the undecoded bytes of the last response, replacing any existing file.
        /// </summary>
        public void SaveToFileWHR(string vFlNm)
        {
            File.WriteAllBytes(vFlNm, this.RespBytes);
        }

        public string ResponseBody()
        {
            // RequestData decoded it with the charset that the response declares, else as UTF-8.
            return this.RespBody;
        }

        public string getAllResponseHeaders()
        {
            // Gives each header as "name: value" on its own line.
            return this.resp.Headers.ToString();
        }

        /// <summary>
        /// Before any request, or when called twice, the null fields make this return an ERROR
        /// string.
        /// </summary>
        public string Abort()
        {
            string result;
            try
            {
                this.req.Abort();
                this.resp.Close();
                this.req = null;
                this.resp = null;
                result = "OK";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                result = "ERROR:" + ex.ToString();
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// These GUIDs identify the class, interface and events to COM. Changing them detaches
        /// clients already registered against them.
        /// </summary>
        public const string ClassId = "fc89b9e7-a5c9-42ec-ac7f-49851df5cbe7";
        public const string InterfaceId = "15277352-aa72-48c6-96a8-49adcdff82b1";
        public const string EventsId = "98c02651-0e0a-4150-9a58-c1a1513aa007";

        /// <summary>
        /// Holds the latest request, kept so that Abort can cancel it.
        /// </summary>
        private HttpWebRequest req;

        /// <summary>
        /// Holds the latest response; the header methods read it.
        /// </summary>
        private HttpWebResponse resp;

        private string RespBody;

        private CookieContainer logincookie;

        private byte[] RespBytes;

        private CookieContainer tempCookies;

        private IWebProxy MyProxy;

        private string mUserAgentWHR;
    }
}
