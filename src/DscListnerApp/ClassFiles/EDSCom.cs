/*
 * Works out which web application a request came from and reports on it to remote services. A
 * request's referrer or origin becomes a project URL, VerifyProjectAsync turns that URL into a
 * registration status, and UploadLogAsync posts a usage record after a document is signed. The
 * registration check looks in a local SQLite table through the shared DaLayer first, calls the
 * remote verify endpoint only on a miss, and stores each positive answer. Both remote calls send
 * the ApplicationContent as UTF-8 JSON and count only the literal response body "true" as success.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Net;
using DigitalSignApp;
using WpfDscListnerApp.Classfiles;
namespace DscListnerApp.ClassFiles
{
    class EDSCom
    {       
        //##############DB Calls Start#####################
        DaLayer dl = new DaLayer();
        public string GetApplicationUrl(HttpListenerRequest request)
        {
            string applicationUrl = request.UrlReferrer != null ? request.UrlReferrer.IdnHost : "NA";
            try
            {
                if (applicationUrl.Length < 3)
                {
                    if (request.Headers["Origin"] != null)
                        applicationUrl = request.Headers["Origin"];
                }
            }
            catch
            { }
            return applicationUrl;
        }
        /// <summary>
        /// The client IP is stamped on before serialising, so it is part of the posted JSON. The
        /// HTTP status is not checked: true comes only from a body of exactly "true", and any
        /// exception, including a failed connection, gives false.
        /// </summary>
        public async Task<bool> UploadLogAsync(ApplicationContent eds)
        {
            eds.clientIp = Utilities.GetClientIP();
            try
            {
                StringContent serialisedData = new StringContent(JsonSerializer.Serialize<ApplicationContent>(eds), Encoding.UTF8, "application/json");
                using (var httpClient = new HttpClient())
                {
                    using (var response = httpClient.PostAsync(ApplicationDefaults.uploadLogUrl, serialisedData).Result)
                    {
                        string apiResponse = await response.Content.ReadAsStringAsync();
                        if (apiResponse.Equals("true", StringComparison.InvariantCulture))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns a new object rather than edsReq, with only projectStatus and isRegistered
        /// filled. Status starts as Local and stays Local for "NA" or loopback URLs, which skip
        /// both the table and the network.
        /// </summary>
        public async Task<ApplicationContent> VerifyProjectAsync(ApplicationContent edsReq)
        {
            ApplicationContent edc = new ApplicationContent();
            edc.projectStatus =  ProjectStatus.Local;
            bool isProductionUrl = true;
            try
            {
                if (edsReq.projectUrl == "NA") isProductionUrl = false;
                else
                {
                    if (this.IsLocalUrl(edsReq.projectUrl)) isProductionUrl = false;
                }
                
                if (isProductionUrl)
                {
                    bool isLocalEntryExist = dl.CheckProjectLocal(edsReq.projectUrl);
                    if (isLocalEntryExist)
                    {
                        edc.isRegistered = true;
                        edc.projectStatus = ProjectStatus.Registered;
                    }
                    else
                    {
                        StringContent serialisedData = new StringContent(JsonSerializer.Serialize<ApplicationContent>(edsReq), Encoding.UTF8, "application/json");
                        using (var httpClient = new HttpClient())
                        {
                            using (var response = httpClient.PostAsync(ApplicationDefaults.verifyProjectUrl, serialisedData).Result)
                            {
                                string apiResponse = await response.Content.ReadAsStringAsync();
                                if (apiResponse.Equals("true", StringComparison.InvariantCulture))
                                {
                                    edc.isRegistered = true;
                                    edc.projectStatus = ProjectStatus.Registered;
                                    // Stores the positive answer as active and non-local, so later
                                    // requests from this URL take the table branch above. Negative
                                    // answers are not stored, so an unregistered project is
                                    // checked remotely on every request.
                                    dl.SaveProject(edsReq.projectUrl,1,0);
                                }
                                else
                                    edc.projectStatus = ProjectStatus.Unregistered;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged and the status set so far is returned, so a failure
                // before the remote answer arrives reports Local, not Unregistered.
                Utilities.WriteErrorLog("VerifyProjectAsync", ex.Message);
            }
            return edc;
        }
        private bool IsLocalUrl(string applicationUrl)
        {
            bool isLocalUrl = false;
            if (applicationUrl.Contains("localhost") || applicationUrl.Contains("127.0.0"))
            {
                isLocalUrl = true;
            }
            return isLocalUrl;
        }
        //##############Api Calls end#####################
    }
}
