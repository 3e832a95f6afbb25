/*
 * Runs an HTTP listener on localhost that serves a signing API to browser pages. StartWebServer
 * launches DscMainThread, which opens the listener, prepares the database table and then accepts
 * requests one at a time, passing each to ProcessRequest under a lock on the listener.
 * StopWebServer clears _keepGoing and stops the listener under the same lock, which ends the loop.
 * ProcessRequest starts the project verification for the caller's URL, routes on the lowercased
 * path and the exact HTTP method, and writes a JSON or HTML body. It answers 404 when nothing
 * matched and 500 when a route throws outside its own handler.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Net;
using System.Windows.Forms;
using DigitalSignApp;
using WpfDscListnerApp.Classfiles;
namespace DscListnerApp.ClassFiles
{
    class WebService
    {
        /// <summary>
        /// Loop flag, read by DscMainThread before each wait and again inside the lock before
        /// processing; StopWebServer clears it.
        /// </summary>
        private static bool _keepGoing = true;
        /// <summary>
        /// Set once the listener has started; StartWebServer returns this value.
        /// </summary>
        private static bool _isStarted = false;
        /// <summary>
        /// Created by DscMainThread, and also the lock object that keeps StopWebServer and
        /// ProcessRequest from running at the same time.
        /// </summary>
        private static HttpListener DscListener;
        private HttpListenerTimeoutManager TimeoutManager;
        /// <summary>
        /// Task of the accept loop; its completion tells StartWebServer whether a new loop is
        /// needed.
        /// </summary>
        private static Task _dscMainThread;
        /// <summary>
        /// Reads the timeout settings of the static listener, so DscListener must already exist
        /// when this runs, which means after StartWebServer. Idle-connection and header-wait
        /// timeouts both become five minutes.
        /// </summary>
        public WebService()
        {
            TimeoutManager = DscListener.TimeoutManager;
            TimeoutManager.IdleConnection = TimeSpan.FromMinutes(5);
            TimeoutManager.HeaderWait = TimeSpan.FromMinutes(5);
        }
        public static bool StartWebServer()
        {
            // A loop task that hasn't completed means the server is already up, so a second start
            // only reports true and opens no second listener.
            if (_dscMainThread != null && !_dscMainThread.IsCompleted) { _isStarted = true; }
            else
            {
                _keepGoing = true;
                // An async method runs synchronously up to its first incomplete await. So by the
                // time this returns, the listener has started, the database has been prepared and
                // _isStarted is set, unless startup threw.
                _dscMainThread = DscMainThread();
            }
            return _isStarted;
        }
        /// <summary>
        /// Returns false once DscListener.Stop has run and true if stopping threw; MainWindow reads
        /// false as stopped. _keepGoing is cleared first, so a request accepted in the meantime is
        /// skipped by the check inside the loop's lock.
        /// </summary>
        public static bool StopWebServer()
        {
            bool isStopped = true;
            _keepGoing = false;
            try
            {
                // Waits for any request in progress to finish before stopping.
                lock (DscListener)
                {
                    DscListener.Stop();
                    isStopped = false;
                }
                try
                {
                    // Gives the loop up to 100 ms to end. The pending GetContextAsync fails once
                    // the listener stops, and the loop treats that as its exit.
                    _dscMainThread.Wait(100);
                }
                catch(Exception ex) 
                {
                    Utilities.WriteErrorLog("StopWebServer (Wait)- ", ex.Message);
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteErrorLog("StopWebServer - ", ex.Message);
            }
            return isStopped;
        }
        //Other methods
        private static async Task DscMainThread()
        {
            // Failures while opening the listener are logged by the outer catch and the task
            // completes, so the next StartWebServer call tries again.
            try
            {
                DscListener = new HttpListener();              
                DscListener.Prefixes.Add("http://localhost:" + Listener.portNumber.ToString() + "/");

                DscListener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
                DscListener.Start();
                // A database failure is logged without stopping the server; the project lookup
                // then finds no stored entries, because it swallows its own errors.
                try //To create and check DB at application start
                {
                    DaLayer dl = new DaLayer();
                    dl.InitializeDB();
                }
                catch (Exception ex)
                {
                    Utilities.WriteErrorLog("DscMainThread (InitializeDB) - ", ex.Message);
                }
                // Reached only after Start succeeded.
                _isStarted = true;
                while (_keepGoing)
                {
                    try
                    {
                        // The next request is accepted only after the previous one has been
                        // processed. When the server is started from a UI event handler, the code
                        // after this await resumes on the UI thread, which is where the
                        // confirmation dialog in ProcessRequest opens.
                        HttpListenerContext context = await DscListener.GetContextAsync();
                        lock (DscListener)
                        {
                            // Checked again under the lock because Stop may have been requested
                            // while this request was awaited.
                            if (_keepGoing)
                                ProcessRequest(context);
                        }
                    }
                    catch (Exception ex)
                    {
                        // After Stop, the pending accept throws HttpListenerException and the
                        // listener is no longer listening; that ends the loop. Any other error is
                        // logged and the next request is awaited.
                        if (ex is HttpListenerException && !DscListener.IsListening)
                        {
                            break;
                        }
                        Utilities.WriteErrorLog("DscMainThread (Request) - ", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteErrorLog("DscMainThread - ", ex.Message);
            }
        }
        /// <summary>
        /// Handles one request and disposes the response at the end, which sends the status and
        /// body set here. The verification task is created for every request, OPTIONS and GET
        /// included, but only /postcertificatedata and /htmltopdf read its result.
        /// </summary>
        private static void ProcessRequest(HttpListenerContext context)
        {
            DscProcessing dscProc = new DscProcessing();
            EDSCom edsCom = new EDSCom();
            ApplicationContent edsRequest = new ApplicationContent();
            using (HttpListenerResponse response = context.Response)
            {
                // Any origin may call the service; every response, including 404 and 500, carries
                // this header.
                response.AddHeader("Access-Control-Allow-Origin", "*");
                edsRequest.projectUrl = edsCom.GetApplicationUrl(context.Request);
                Task<ApplicationContent> task = edsCom.VerifyProjectAsync(edsRequest);
                try
                {
                    bool isCaseFound = false;
                    // CORS preflight: replies with the allowed headers and methods. A Max-Age of
                    // 86400 seconds lets the browser reuse this answer for one day.
                    if (context.Request.HttpMethod == "OPTIONS")
                    {
                        response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
                        response.AddHeader("Access-Control-Allow-Methods", "Get, POST");
                        response.AddHeader("Access-Control-Max-Age", "86400");
                        response.Close();
                        isCaseFound = true;
                    }
                    else
                    {
                        // Paths are matched after lowercasing, so /CheckService matches, but the
                        // method in each inner switch must match exactly, such as "GET". An
                        // unmatched method leaves isCaseFound false and gets 404.
                        switch (context.Request.Url.AbsolutePath.ToLower())
                        {
                            case "/":
                                switch (context.Request.HttpMethod)
                                {
                                    case "GET"://Service End point
                                        response.ContentType = "text/html";
                                        string responseString = "<html><body style='text-align:center; margin:10px auto;'>\r\n" +
                                                                    "                                                         <h1>DSC Service is running</h1>\r\n" +
                                                                    "                                                         </body></html>";
                                        byte[] buffer = Encoding.UTF8.GetBytes(responseString);
                                        response.ContentLength64 = buffer.Length;
                                        response.OutputStream.Write(buffer, 0, buffer.Length);
                                        isCaseFound = true;
                                        break;
                                }
                                break;
                            case "/checkservice":
                                switch (context.Request.HttpMethod)
                                {
                                    case "GET"://Status of New certificate
                                        response.ContentType = "application/json; charset=utf-8";
                                        // Lets a page detect the service and its version; the
                                        // version text is the one MainWindow.SetVersion stored.
                                        ServiceStatus serviceStatus = new ServiceStatus() { isServiceRunning = true, version = Listener.applicationVersion };
                                        string serData = JsonSerializer.Serialize<ServiceStatus>(serviceStatus);
                                        byte[] serDatabfr = Encoding.UTF8.GetBytes(serData);
                                        response.ContentLength64 = serDatabfr.Length;
                                        response.OutputStream.Write(serDatabfr, 0, serDatabfr.Length);
                                        isCaseFound = true;
                                        break;
                                }
                                break;
                            case "/registercertificate":
                                switch (context.Request.HttpMethod)
                                {
                                    case "GET"://Certificate Details
                                        CertificateBody cer = dscProc.CheckCertificate();
                                        string data = JsonSerializer.Serialize<CertificateBody>(cer);
                                        response.ContentType = "application/json; charset=utf-8";
                                        byte[] databfr = Encoding.UTF8.GetBytes(data);
                                        response.ContentLength64 = databfr.Length;
                                        response.OutputStream.Write(databfr, 0, databfr.Length);
                                        isCaseFound = true;
                                        break;
                                }
                                break;
                            case "/postcertificatedata":
                                switch (context.Request.HttpMethod)
                                {
                                    case "POST":
                                        SignedDocument signedDocument = new SignedDocument();
                                        using (var inputStream = context.Request.InputStream)
                                        {
                                            using (var readStream = new StreamReader(inputStream, context.Request.ContentEncoding))
                                            {
                                                string documentContents = readStream.ReadToEnd();
                                                try
                                                {
                                                    var docBody = JsonSerializer.Deserialize<DocumentBodyForCertificate>(documentContents);
                                                    // Blocks until verification finishes and overwrites
                                                    // any status sent in the body, so signing always
                                                    // sees the status found here.
                                                    docBody.projectStatus = task.Result.projectStatus;
                                                    if (docBody.projectStatus == ProjectStatus.Unregistered)
                                                    {
                                                        string warningMessage = $"You are using EDS application in an unregistered Project. " +
                                                        $"A Bookmark will be added in bottom of the page. Are you sure you want to proceed?";
                                                        // The request waits while this dialog is open, and
                                                        // no other request is handled meanwhile. Declining
                                                        // returns the cancellation result instead of
                                                        // signing.
                                                        var confirmResult = MessageBox.Show(warningMessage, "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                                                        if (confirmResult == DialogResult.Yes)
                                                        {
                                                            signedDocument = dscProc.StartSigningOnDocument(docBody);
                                                        }
                                                        else
                                                        {
                                                            signedDocument = dscProc.UnregisteredDocumentMessageOnCancellationByUser();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        signedDocument = dscProc.StartSigningOnDocument(docBody);
                                                    }
                                                    // Only successful signings are logged. The record
                                                    // reuses edsRequest, which already holds the
                                                    // caller's project URL.
                                                    if (signedDocument.isDocumentSigned)
                                                    {
                                                        edsRequest.isSigned = signedDocument.isDocumentSigned;
                                                        edsRequest.signingTimeStamp = signedDocument.signingDatetime;
                                                        edsRequest.documentType = docBody.documentType;
                                                        edsRequest.applicationVersion = Listener.applicationVersion;
                                                        edsRequest.projectStatus = task.Result.projectStatus;
                                                        edsRequest.pageCount = signedDocument.pageCount;
                                                        // The returned task is not awaited, so the response
                                                        // is written without waiting for the upload's
                                                        // outcome.
                                                        edsCom.UploadLogAsync(edsRequest);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Parse and signing errors go back in the body with
                                                    // the exception text, still with the default 200
                                                    // status rather than 500.
                                                    signedDocument.message = "Unable to parse data. Can not start signing.";
                                                    signedDocument.reason = ex.Message;
                                                }
                                                response.ContentType = "application/json; charset=utf-8";
                                                string outdata = JsonSerializer.Serialize<SignedDocument>(signedDocument);
                                                byte[] outdatabfr = Encoding.UTF8.GetBytes(outdata);
                                                response.ContentLength64 = outdatabfr.Length;
                                                response.OutputStream.Write(outdatabfr, 0, outdatabfr.Length);
                                            }
                                        }
                                        isCaseFound = true;
                                        break;
                                }
                                break;
                            case "/verifystring":
                                switch (context.Request.HttpMethod)
                                {
                                    case "POST":
                                        SignedDocument signedString = new SignedDocument();
                                        using (var inputStream = context.Request.InputStream)
                                        {
                                            using (var readStream = new StreamReader(inputStream, context.Request.ContentEncoding))
                                            {
                                                string documentContents = readStream.ReadToEnd();
                                                try
                                                {
                                                    // Unlike the other POST routes, this one doesn't
                                                    // read the verification result.
                                                    var docBody = JsonSerializer.Deserialize<DocumentBodyForCertificate>(documentContents);
                                                    signedString = dscProc.VerifyString(docBody);                                                    
                                                }
                                                catch (Exception ex)
                                                {
                                                    signedString.message = "Unable to parse data. Can not start signing.";
                                                    signedString.reason = ex.Message;
                                                }
                                                response.ContentType = "application/json; charset=utf-8";
                                                string outdata = JsonSerializer.Serialize<SignedDocument>(signedString);
                                                byte[] outdatabfr = Encoding.UTF8.GetBytes(outdata);
                                                response.ContentLength64 = outdatabfr.Length;
                                                response.OutputStream.Write(outdatabfr, 0, outdatabfr.Length);
                                            }
                                        }
                                        isCaseFound = true;
                                        break;
                                }
                                break;
                            case "/htmltopdf":
                                switch (context.Request.HttpMethod)
                                {
                                    case "POST":
                                        PdfConvertedDocument convertedDocument = new PdfConvertedDocument();
                                        using (var inputStream = context.Request.InputStream)
                                        {
                                            using (var readStream = new StreamReader(inputStream, context.Request.ContentEncoding))
                                            {
                                                string documentContents = readStream.ReadToEnd();
                                                try
                                                {
                                                    var docBody = JsonSerializer.Deserialize<HtmlToPdfBody>(documentContents);
                                                    // Same overwrite of the client-sent status as for
                                                    // signing.
                                                    docBody.projectStatus = task.Result.projectStatus;
                                                    convertedDocument = dscProc.HtmlToPdfConversion(docBody);
                                                }
                                                catch (Exception ex)
                                                {
                                                    convertedDocument.message = "Unable to parse data. Can not start signing.";
                                                    convertedDocument.reason = ex.Message;
                                                }
                                                response.ContentType = "application/json; charset=utf-8";
                                                string outdata = JsonSerializer.Serialize<PdfConvertedDocument>(convertedDocument);
                                                byte[] outdatabfr = Encoding.UTF8.GetBytes(outdata);
                                                response.ContentLength64 = outdatabfr.Length;
                                                response.OutputStream.Write(outdatabfr, 0, outdatabfr.Length);
                                            }
                                        }
                                        isCaseFound = true;
                                        break;
                                }
                                break;
                        }
                    }
                    // Reached for unknown paths and for known paths called with a method that
                    // isn't handled.
                    if (!isCaseFound)
                    {
                        response.StatusCode = 404;
                    }
                }
                catch (Exception ex)///On Exception
                {
                    // Catches exceptions outside the per-route handlers; the body is JSON such as
                    // {"Message":"..."} built from an anonymous object.
                    response.StatusCode = 500;
                    response.ContentType = "application/json; charset=utf-8";
                    byte[] outdatabfr = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ex.Message }));
                    response.ContentLength64 = outdatabfr.Length;
                    response.OutputStream.Write(outdatabfr, 0, outdatabfr.Length);
                }
            }
        }
        /// <summary>
        /// Deletes EDS.log from the current working directory if it exists; any error is ignored.
        /// </summary>
        private static void RemoveDb()
        {
            try
            {
                if (File.Exists("EDS.log"))
                    File.Delete("EDS.log");
            }
            catch
            {
            }
        }
    }
}
