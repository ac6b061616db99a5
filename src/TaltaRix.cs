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
        public TaltaRix()
        {
            this.tempCookies = new CookieContainer();
        }

        [Guid(TaltaRix.InterfaceId)]
        [ComVisible(true)]
        public interface _TaltaRix
        {
            /// <summary>
            /// COM clients bind to these DispIds, so renumbering breaks existing callers.
            /// </summary>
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

        public void SetProxy(string vURL, string vUID, string vPWD)
        {
            // A malformed or relative vURL makes the Uri constructor throw, leaving the previous
            // proxy in place.
            if (!string.IsNullOrEmpty(vURL))
            {
                this.MyProxy = new WebProxy(new Uri(vURL));
            }
            else
            {
                this.MyProxy = WebRequest.GetSystemWebProxy();
            }
            // An explicit user name or password always wins, even when only one of them is given.
            if (!string.IsNullOrEmpty(vUID) || !string.IsNullOrEmpty(vPWD))
            {
                this.MyProxy.Credentials = new NetworkCredential(vUID, vPWD);
                return;
            }
            // The system proxy keeps whatever credentials it already has; default credentials are
            // attached only to an explicit proxy URL.
            if (!string.IsNullOrEmpty(vURL))
            {
                this.MyProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
        }

        public void SetUserAgent(string vUserAgent)
        {
            this.mUserAgentWHR = vUserAgent;
        }

        public string GetResponseHeader(string vHName)
        {
            // The indexer returns null for an absent header, so this throws instead of returning
            // empty text; it also throws before any response exists.
            return this.resp.Headers[vHName].ToString();
        }

        public void SaveToFileWHR(string vFlNm)
        {
            File.WriteAllBytes(vFlNm, this.RespBytes);
        }

        public string ResponseBody()
        {
            // Always decoded as UTF-8, whatever charset the response declares.
            return Encoding.UTF8.GetString(this.RespBytes);
        }

        public string getAllResponseHeaders()
        {
            return this.resp.Headers.ToString();
        }

        public string Abort()
        {
            string result;
            // If Abort or Close throws, req and resp are not cleared and the error text is
            // returned instead of raised.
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
                // Sets and then clears the Visual Basic error state, so callers see no pending
                // error afterwards.
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                result = "ERROR:" + ex2.ToString();
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// These GUIDs identify the registered COM class and interfaces; changing them needs
        /// re-registration of every client.
        /// </summary>
        public const string ClassId = "fc89b9e7-a5c9-42ec-ac7f-49851df5cbe7";
        public const string InterfaceId = "15277352-aa72-48c6-96a8-49adcdff82b1";
        public const string EventsId = "98c02651-0e0a-4150-9a58-c1a1513aa007";

        private HttpWebRequest req;

        private HttpWebResponse resp;

        private string RespBody;

        private CookieContainer logincookie;

        private byte[] RespBytes;

        private CookieContainer tempCookies;

        private IWebProxy MyProxy;

        private string mUserAgentWHR;
    }
}
