/*
 * Wraps HttpWebRequest to fetch from or post to a URL and read the reply back as text or bytes,
 * with optional proxy settings, cookies and error message boxes. An instance holds at most one
 * open response in r. WebRequest opens it, ContentType and StatusCode inspect it, and
 * WebResponseString, WebResponseBinary or WebResponseClose read or close it, copying its cookies
 * into the cookies field for the next request. The static Download and DownloadHtml helpers create
 * a fresh instance, seed its cookies and referer, and try up to three times, while UploadPostHtml
 * posts once. Errors are reported through FormMainUI.MessageBox, and ignoreErrors keeps the early
 * tries silent.
 */
using System;
using System.Net;
using System.IO;
using System.Windows.Forms;


namespace TerraIncognita
{
	public class Network
	{
        //proxy settings
        public static bool useProxy;
        /// <summary>
        /// Proxy settings are static, so they apply to every request made by any instance while
        /// useProxy is set.
        /// </summary>
        public static string proxyServer;
        public static string proxyUserName;
        public static string proxyPasswd;
        //cookies
        CookieCollection cookies;

        //Network settings
        public int requestTimeout = 10000;
        /// <summary>
        /// Sent as the User-Agent header of every request; requestTimeout is in milliseconds and
        /// bounds the wait for a response, so 10000 is ten seconds.
        /// </summary>
        public string userAgent="Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:57.0) Gecko/20100101 Firefox/57.0";
        /// <summary>
        /// When set, the Download overloads return null with ServiceUnavailable and make no
        /// request; DownloadHtml and UploadPostHtml do not check it.
        /// </summary>
        public static bool Offline = false;
        /// <summary>
        /// When true, WebRequest shows no message for timeouts, connection failures or a missing
        /// response; the retry loops set it for every try but the last.
        /// </summary>
        public bool ignoreErrors;
		public string referer;

		/// <summary>
		/// The current response. It is non-null after a successful WebRequest until a read or close
		/// method runs, and also after 404, 403 or 503 failures.
		/// </summary>
		WebResponse r;
		/// <summary>
		/// Callback consulted on a 503 or 403; returning true makes WebRequest give up that request
		/// and report success with no response.
		/// </summary>
		public delegate bool delegate_SolveWebException(WebException wex);
		delegate_SolveWebException SolveWebException = null;
		
		/// <summary>
		/// cookies must exist before WebRequest runs, because WebRequest reads its Count.
		/// </summary>
		public Network()
		{
			cookies = new CookieCollection();
		}
		/// <summary>
		/// Releases a response that no caller read or closed.
		/// </summary>
		~Network(){
			if(r!=null)
			{
				r.Close();
				r=null;
			}
		}

        /// <summary>
        /// Sends one request and leaves the response in r, returning true when one is available. A
        /// null method keeps GET, and a null requestData sends no body. Exceptions raised while
        /// creating the request or writing the body are not caught here and reach the caller.
        /// </summary>
        public bool WebRequest(string url, string method, string requestData)
        {            
            // A response still held from a try before, an error response, is closed first.
            if (r != null)
                r.Close();
            r = null;

            HttpWebRequest myRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            myRequest.Credentials = CredentialCache.DefaultCredentials;
            //proxy setting
            if (useProxy)
            {
               // The second argument bypasses the proxy for local addresses.
               myRequest.Proxy = new WebProxy(proxyServer, true);
                // With no user name the proxy gets the current user's default credentials;
                // otherwise it gets the configured name and password.
                if (String.IsNullOrEmpty(proxyUserName))
                {
                    myRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                else
                {
                    myRequest.Proxy.Credentials = new System.Net.NetworkCredential(proxyUserName, proxyPasswd);
                }
            }

            if (method != null)
                myRequest.Method = method;
            myRequest.Timeout = requestTimeout;
            myRequest.KeepAlive = true;
			myRequest.UserAgent = userAgent;
			myRequest.Referer = referer;

            // A new HttpWebRequest has no container, and without one the response cookies would
            // not be collected into HttpWebResponse.Cookies, which the read methods save.
            if (myRequest.CookieContainer == null)
                myRequest.CookieContainer = new CookieContainer();

            // Cookies from an earlier response of this instance, or those seeded by the static
            // helpers, go out with this request.
            if (cookies.Count > 0)
                myRequest.CookieContainer.Add(cookies);

            // The body is written once the timeout and the headers are set, which starts the
            // request.
            if (requestData != null)
            {
                // StreamWriter writes UTF-8 by default, and closing it closes the request stream,
                // which ends the body.
                Stream rs = myRequest.GetRequestStream();
                StreamWriter rsw = new StreamWriter(rs);
                rsw.Write(requestData);
                rsw.Close();
            }

            try
            {
                r = myRequest.GetResponse();                
            }
            catch (WebException e)
            {
				if(e.Status == WebExceptionStatus.ProtocolError)
				{					
					if(e.Response != null)
					{
						r = e.Response;
						//retry if the error is 503 Service Unavailable or FORBIDDEN (throttling)
						HttpStatusCode code = ((HttpWebResponse)e.Response).StatusCode;
						// Returning true hands control back with no response; callers then see a
						// null ContentType and StatusCode 0, no code, and Download stops its retry
						// loop.
						if(code==HttpStatusCode.ServiceUnavailable || code==HttpStatusCode.Forbidden)
						{
							if(SolveWebException!=null && SolveWebException(e))
							{
								r.Close();
								r = null;
								return true;
							}
						}
						else if(code!=HttpStatusCode.NotFound)
						{
							// Any other code, for example 500, has its body read to the end and
							// the response closed. StatusCode then reads 0, and Download treats
							// the result as an ordinary failed try.
							Stream rs = r.GetResponseStream();
							StreamReader rr = new StreamReader(rs);
							rr.ReadToEnd();
							r.Close();
							r = null;
						}
					}
					// For 404, 503 and 403 the error response stays in r so StatusCode can report
					// the server code; the caller must close it, for example with
					// WebResponseClose. Other codes leave no response, as a failed connection does.
					return false;
				}
                else if (e.Status == WebExceptionStatus.Timeout)
                {
                    //CONNECTION TIMED OUT
                    if (e.Response != null)
                    {
                        // A timeout then reaches the r == null check below, which may show the
                        // no-response message and returns false.
                        e.Response.Close();
                    }
                }
                else
                {
                    if(!ignoreErrors)
					FormMainUI.MessageBox(url + "\nConnection error status=" + Enum.GetName(typeof(WebExceptionStatus), e.Status), MessageBoxIcon.Error); 
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Unlike the WebException branches, this message appears even when ignoreErrors is
                // set; control then falls to the r == null check.
                FormMainUI.MessageBox(url + "\nConnection error status=" + ex.ToString(), MessageBoxIcon.Error);
            }

            if (r==null)
            {
                // The flag is raised while the box is open, so calls that test it meanwhile show
                // nothing; the lock lets only one such box be open at a time.
                if (!ignoreErrors && !MessageNoResponseShown)
					lock (MessageBoxLock)
					{
						MessageNoResponseShown = true;
						FormMainUI.MessageBox("Connection error status=No response from server", MessageBoxIcon.Error);
						MessageNoResponseShown = false;
					}
                return false;
            }

            return true;
		}

        /// <summary>
        /// Null when there is no current response; Download relies on this to tell the callback
        /// case apart from a real reply.
        /// </summary>
        public string ContentType
        {
            get
            {
                if (r == null)
                    return null;
                return r.ContentType;
            }
        }

        /// <summary>
        /// With no current response this reports 0, no code, so a missing response is not taken
        /// for a real 404.
        /// </summary>
        public HttpStatusCode StatusCode
        {
            get
            {
                if (r == null)
                    return 0;
                return ((HttpWebResponse)r).StatusCode;
            }
        }

        /// <summary>
        /// Requires a current response. The body is read as text, and whether the read succeeds or
        /// throws, the response cookies replace the cookies field and the response is closed.
        /// </summary>
        public string WebResponseString()
        {
            try
            {
                Stream s = r.GetResponseStream();
                StreamReader sr = new StreamReader(s);

                return sr.ReadToEnd();
            }
            finally
            {
                //save cookies
                cookies = ((HttpWebResponse)r).Cookies;
                r.Close();
                r = null;				
			}
		}

		/// <summary>
		/// Static, so shared by every instance and thread that calls WebRequest.
		/// </summary>
		static bool MessageNoResponseShown = false;
		static object MessageBoxLock = new object();

		/// <summary>
		/// Reads the body into a byte array, stopping at ContentLength bytes or at the end of the
		/// stream, whichever comes first. Like WebResponseString, it closes the response and keeps
		/// its cookies.
		/// </summary>
		public byte[] WebResponseBinary()
		{
			try{ 
				long count = 0;
				long length;

				// An unknown length (-1) or a zero length caps the read at 655,360 bytes.
				if(r.ContentLength<=0){
					length = 1024 * 640;
				}
				else
					length = r.ContentLength;

	
				Stream s = r.GetResponseStream();

				using (MemoryStream ms = new MemoryStream())
				{
					byte[] chunk = new byte[81920];
					while (count < length)
					{
						// Each read asks for at most 81,920 bytes and never more than what
						// remains. With a ContentLength of 200,000, the reads ask for 81,920, then
						// 81,920, then 36,160, provided the stream returns full chunks.
						int q = s.Read(chunk, 0, (int)Math.Min(chunk.Length, length - count));
						if (q <= 0)
							break;
						ms.Write(chunk, 0, q);
						count += q;
					}
					return ms.ToArray();
				}
			}
			finally
			{
                cookies = ((HttpWebResponse)r).Cookies;
                r.Close();
				r = null;
			}
		}

		/// <summary>
		/// Closes a response without reading it, still keeping its cookies; does nothing when no
		/// response is held.
		/// </summary>
		public void WebResponseClose()
		{
			if(r!=null)
			{
                cookies = ((HttpWebResponse)r).Cookies;
                r.Close();
				r = null;
			}
        }


        /// <summary>
        /// The last server text or content type shown by Download, shared by all calls, so the same
        /// message is not shown twice in a row; a successful binary download clears it.
        /// </summary>
        private static string m_lastMessageBox = null;

        static public byte[] Download(string url)
        {
            return Download(url, null, null, null);
        }

        static public byte[] Download(string url, CookieCollection myCookies, string referer, delegate_SolveWebException SolveWebException)
        {
            HttpStatusCode code;
            return Download(url, myCookies, referer, out code, SolveWebException);
        }

        /// <summary>
        /// Fetches url as bytes with GET. It returns the body for image types or an empty content
        /// type, an empty array for 404, and null otherwise. statusCode carries the server code, 0
        /// when no code was received, or ServiceUnavailable when Offline is set.
        /// </summary>
        static public byte[] Download(string url, CookieCollection myCookies, string referer, out HttpStatusCode statusCode, delegate_SolveWebException SolveWebException)
        {
            if (Offline)
            {
                statusCode = HttpStatusCode.ServiceUnavailable;
                return null;
            }
            Network net = new Network();
            net.SolveWebException = SolveWebException;


            // The caller's cookies are added to the fresh instance, so they go out with the first
            // request.
            if (myCookies!=null && myCookies.Count > 0)
                net.cookies.Add(myCookies);
			
			if(referer!=null)
				net.referer = referer;

            //try max 3 times
            int count = 0;
            do
            {
                count++;
                try
                {
                    // The first two tries are silent; only the third may show connection messages.
                    if (count < 3)
                        net.ignoreErrors = true;
                    else
                        net.ignoreErrors = false;


                    if (net.WebRequest(url, null, null))
                    {
                        if (net.ContentType == null)
                            break;
                        statusCode = net.StatusCode;
                        // An image type or an empty content type counts as the download. Any other
                        // type is reported and yields null without a retry; a "text/html" reply,
                        // for example, is shown as a "Server response" message.
                        if (!net.ContentType.StartsWith("image/") && !String.IsNullOrEmpty(net.ContentType))
                        {
                            if (net.ContentType.StartsWith("text/"))
                            {
                                string s = net.WebResponseString();

                                if (String.IsNullOrEmpty(s))
                                    return null;
                                
                                // A text reply identical to the last one shown is not shown again.
                                if (m_lastMessageBox != s)
                                    FormMainUI.MessageBox("Server response: " + s);
								
                                m_lastMessageBox = s;
                            }
                            else
                            {
                                string contentType = net.ContentType;
                                net.WebResponseClose();
                                
                                if (m_lastMessageBox != contentType)
                                    FormMainUI.MessageBox("Server response - wrong content type:" + contentType);
                                
								m_lastMessageBox = contentType;
                            }
                            return null;
                        }
                        else
                        {
                            m_lastMessageBox = null;
                            byte[] AA = null;

                            AA = net.WebResponseBinary();
                            if (AA == null)
                                return null;

                            return AA;
                        }
                    }
                    else
                    {
                        statusCode = net.StatusCode;
                        // The error response is closed once its code is read; the cookies for a
                        // next try stay those sent.
                        if (net.r != null)
                        {
                            net.r.Close();
                            net.r = null;
                        }
                        // 404 gives an empty array, so callers can tell a missing resource from a
                        // failure. 403 stops at once with null. Any other code, including 0 and
                        // 503, falls through to the next try.
                        switch (statusCode)
                        {
                            case HttpStatusCode.NotFound:
                                return new byte[0];
                            case HttpStatusCode.Forbidden:
                                //don't repeat the same thing anymore - throttling
                                return null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // statusCode is reset before the prompt. Cancel returns null; Retry shows the
                    // full exception and tries again if fewer than three tries have run.
                    statusCode = 0;
                    if (FormMainUI.MessageBox("Exception Download: " + ex.Message, MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        return null;
                    }
                    else
                    {
						FormMainUI.MessageBox(ex.ToString(), MessageBoxIcon.Error); 
                    }
                }
            } while (count < 3);
            // Reached after three failed tries, or after the break for a response with no content
            // type.
            statusCode = 0;
            return null;
        }

        static public string DownloadHtml(string url, CookieCollection myCookies)
        {
            return DownloadHtml(url, myCookies, new string[] { "text/html" }, null);
        }

        static public string DownloadHtml(string url, CookieCollection myCookies, string[] contentTypes, string referer)
        {
            CookieCollection serverCookies;

            return DownloadHtml(url, myCookies, contentTypes, referer, out serverCookies);
        }

        /// <summary>
        /// Fetches url as text with GET and accepts the first entry of contentTypes that prefixes
        /// the response type; "text/html" matches "text/html; charset=utf-8". serverCookies gets
        /// the cookies of the response that was read or closed, and stays null when no try yields a
        /// response.
        /// </summary>
        static public string DownloadHtml(string url, CookieCollection myCookies, string[] contentTypes, string referer, out CookieCollection serverCookies)
        {
            Network net = new Network();
			
			if(myCookies!=null && myCookies.Count > 0)
                net.cookies.Add(myCookies);

			if(referer!=null)
				net.referer = referer;


            serverCookies = null;
			
            //try max 3 times
            int count = 0;
            do
            {
                count++;
                try
                {
                    // As in Download, only the third try may show connection messages.
                    if (count < 3)
                        net.ignoreErrors = true;
                    else
                        net.ignoreErrors = false;


                    if (net.WebRequest(url, null, null))
                    {
                        // A wrong content type is reported and ends the call with null; only
                        // failed requests and exceptions lead to another try.
                        for (int i = 0; i < contentTypes.Length; i++)
                        {
                            if (net.ContentType.StartsWith(contentTypes[i]))
                            {
                                string s = net.WebResponseString();

                                serverCookies = net.cookies;
                                return s;
                            }
                        }

                        string contentType = net.ContentType;
                        net.WebResponseClose();
                        FormMainUI.MessageBox("Server response - wrong content type:" + contentType);

                        serverCookies = net.cookies;
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    if (FormMainUI.MessageBox("Exception Download: " + ex.Message, MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        return null;
                    }
                    else
                    {    
						FormMainUI.MessageBox(ex.ToString(), MessageBoxIcon.Error); 
                    }
                }
            } while (count < 3);
            // The error response of the last try, if any, is not left open.
            net.WebResponseClose();
            return null;
        }


        static public string UploadPostHtml(string url, string postData, CookieCollection myCookies)
        {
            return UploadPostHtml(url, postData, myCookies, new string[] { "text/html" }, null);
        }

        /// <summary>
        /// Posts postData once as the request body, with no retry loop. ignoreErrors stays false,
        /// so connection errors are shown. The response is accepted by the same prefix test against
        /// contentTypes as in DownloadHtml.
        /// </summary>
        static public string UploadPostHtml(string url, string postData, CookieCollection myCookies, string[] contentTypes, string referer)
        {
            Network net = new Network();
            
			if(myCookies!=null && myCookies.Count > 0)
                net.cookies.Add(myCookies);

			if(referer!=null)
				net.referer = referer;
			
            try
            {
                    if (net.WebRequest(url, "POST", postData))
                    {
                        for (int i = 0; i < contentTypes.Length; i++)
                        {
                            if (net.ContentType.StartsWith(contentTypes[i]))
                            {
                                string s = net.WebResponseString();


                                return s;
                            }
                        }

                        string contentType = net.ContentType;
                        net.WebResponseClose();
                        FormMainUI.MessageBox("Server response - wrong content type:" + contentType);

                        return null;
                    }
            }
            catch (Exception ex)
            {
                if (FormMainUI.MessageBox("Exception Download: " + ex.Message, MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                {
                    return null;
                }
                else
                {
                    FormMainUI.MessageBox(ex.ToString(), MessageBoxIcon.Error); 
                }
            }
            // Reached when the request fails or after an exception the user chose to retry, since
            // nothing is repeated here. An error response, if any, is not left open.
            net.WebResponseClose();
            return null;
        }

	}
}
