using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using MimeMapping;
using System.IO;

using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;

using Azure.Core;
using Azure.Identity;

namespace GraphAPIEmailer
{
    /// <summary>
    /// All members are static, so one Graph client, one log and one last-error slot are shared by
    /// every caller in the process, and the client is built once, when the type is first used.
    /// </summary>
    public static class GraphAPIEmailer
    {

        /// <summary>
        /// Set only by ReportError and never reset, so after a later success it still holds the
        /// last failure.
        /// </summary>
        static Exception? _exception;
        static GraphServiceClient? _graphClient;
        /// <summary>
        /// Keeps growing across every SendMail call until ClearLog replaces it.
        /// </summary>
        static List<string>? _logMessages;
        /// <summary>
        /// Fetched only so its expiry time can be logged; the Graph client gets the credential
        /// itself, not this token.
        /// </summary>
        static AccessToken? _accessToken;

        public static Exception? Exception { get => _exception; }

        public static List<string>? LogMessages { get => _logMessages; }

        /// <summary>
        /// Any failure here is caught and recorded, so the type still loads; _graphClient then
        /// stays null and SendMail returns -1 without sending.
        /// </summary>
        static GraphAPIEmailer()
        {
            // Created before the try so that ReportError in the catch has a list to write to.
            _logMessages = new List<string>();

            try
            {
                _logMessages.Add("Reading config file to get Azure Settings");
                // The ".default" scope asks for the application permissions already granted to the
                // app, as client-credential flows require.
                string[] scopes = new[] { "https://graph.microsoft.com/.default" };
                string tenantid = ConfigurationManager.AppSettings["TenantId"];
                string clientid = ConfigurationManager.AppSettings["ClientId"];
                string clientsecret = ConfigurationManager.AppSettings["ClientSecret"];
                // AuthorityHost and GraphBaseUrl are optional settings and may be null;
                // GraphBaseUrl is passed to the client as given.
                string? authorityHost = ConfigurationManager.AppSettings["AuthorityHost"];
                string? graphBaseUrl = ConfigurationManager.AppSettings["GraphBaseUrl"];

                _logMessages.Add("Initialising GraphAPI Client");
                // With no AuthorityHost the public cloud is used with instance discovery on;
                // setting one both replaces the host and turns discovery off.
                TokenCredentialOptions options = new ClientSecretCredentialOptions()
                {
                    AuthorityHost = authorityHost == null ? AzureAuthorityHosts.AzurePublicCloud : new Uri(authorityHost),
                    DisableInstanceDiscovery = authorityHost != null
                };

                ClientSecretCredential clientSecretCredential = new ClientSecretCredential(tenantid, clientid, clientsecret, options);
                _accessToken = clientSecretCredential.GetToken(new TokenRequestContext(scopes));
                _logMessages.Add(_accessToken.Value.ExpiresOn.ToString());
                _graphClient = new GraphServiceClient(clientSecretCredential, scopes, graphBaseUrl);
                _logMessages.Add("Completing Class Constructor");
            }
            catch (Exception ex)
            {
                ReportError("Erroring Class Constructor", ex);

            }
        }

        
        /// <summary>
        /// Only the log is reset; Exception keeps its last value.
        /// </summary>
        public static void ClearLog()
        {
            _logMessages = new List<string>();
        }

        /// <summary>
        /// Returns 0 on success and -1 on any exception; details go to Exception and LogMessages.
        /// Also returns -1 without sending when the client failed to build.
        /// </summary>
        public static async Task<int> SendMail(string subject,
                                              string contentType,
                                              string content,
                                              string sendFrom,
                                              List<string> recipientList,
                                              List<string>? ccList = null,
                                              List<string>? attachmentList = null,
                                              bool? saveToSentItems = true)
        {
            // With no client the result starts at -1, yet the request is still built and
            // attachment files are still read; a later exception also sets -1.
            int retVal = _graphClient == null ? -1 : 0;

            try
            {
                _logMessages.Add("Building Email Request Body");
                SendMailPostRequestBody requestBody = new SendMailPostRequestBody();
                requestBody.Message = new Message();
                requestBody.Message.Subject = subject;
                requestBody.Message.Body = new ItemBody();
                requestBody.Message.Body.ContentType = BodyType.Text;
                // The comparison ignores case, so "html" or "Html" gives an HTML body and any
                // other value, including "text" or "", gives plain text; a null contentType throws
                // here and SendMail returns -1.
                if (contentType.ToUpper() == "HTML")
                {
                    requestBody.Message.Body.ContentType = BodyType.Html;
                }


                requestBody.Message.Body.Content = content;
                _logMessages.Add("Setting basic Email properties");

                // A null list leaves ToRecipients unset, while an empty list sends an empty
                // recipient list.
                if (recipientList != null)
                {
                    requestBody.Message.ToRecipients = new List<Recipient>();
                    foreach (string toAddress in recipientList)
                    {
                        Recipient recipient = new Recipient();
                        recipient.EmailAddress = new EmailAddress();
                        recipient.EmailAddress.Address = toAddress;
                        requestBody.Message.ToRecipients.Add(recipient);
                    }
                    _logMessages.Add("Setting recipients properties");
                }


                if (ccList != null)
                {
                    requestBody.Message.CcRecipients = new List<Recipient>();
                    foreach (string toAddress in ccList)
                    {
                        Recipient recipient = new Recipient();
                        recipient.EmailAddress = new EmailAddress();
                        recipient.EmailAddress.Address = toAddress;
                        requestBody.Message.CcRecipients.Add(recipient);
                    }
                    _logMessages.Add("Setting CC recipients properties");
                }
                if (attachmentList != null)
                {
                    List<Attachment> attach = new List<Attachment>();
                    foreach (string fileName in attachmentList)
                    {
                        // Name and ContentId both come from the bare file name, so "a/report.pdf"
                        // and "b/report.pdf" get the same ContentId.
                        string shortFileName = Path.GetFileName(fileName);
                        // Each file is read wholly into memory; a missing or locked file throws,
                        // nothing is sent and -1 is returned.
                        byte[] fileBytes = File.ReadAllBytes(fileName);
                        // The MIME type is chosen from the file extension alone, not from the file
                        // bytes.
                        string mimeType = MimeUtility.GetMimeMapping(shortFileName);
                        FileAttachment attachment = new FileAttachment()
                        {
                            ContentBytes = fileBytes,
                            ContentType = mimeType,
                            ContentId = shortFileName,
                            Name = shortFileName
                        };
                        attach.Add(attachment);
                    }
                    requestBody.Message.Attachments = attach;
                    _logMessages.Add("Setting Attachments properties");
                }

                requestBody.SaveToSentItems = saveToSentItems;


                if (_graphClient != null)
                {
                    _logMessages.Add("Sending Email Request");
                    // sendFrom picks the mailbox, by user id or user principal name, that the mail
                    // is sent from.
                    await _graphClient.Users[sendFrom]
                        .SendMail
                        .PostAsync(requestBody);
                }


                // Logged even when no client existed and nothing was sent, so this entry alone
                // does not confirm delivery.
                _logMessages.Add("Completing Email Request");
            }
            catch (Exception ex)
            {
                retVal = -1;
                ReportError("Erroring SendMail", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Overwrites any earlier Exception and logs only the outer and first inner message; deeper
        /// inner exceptions are only reachable through Exception.
        /// </summary>
        static void ReportError(string message, Exception ex)
        {
            _logMessages.Add(message);
            _exception = ex;
            _logMessages.Add(ex.Message);
            if (ex.InnerException != null)
            {
                _logMessages.Add(ex.InnerException.Message);
            }
        }
    }
}
