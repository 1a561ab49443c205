/*
 * Sends push notifications to device tokens through Firebase Cloud Messaging. On first use,
 * SendFireBase initialises the default FirebaseApp from a service-account JSON file named by the
 * GOOGLE_CREDENTIAL_FILE setting. It then sends one multicast message built from a
 * CloudMessageBody. The default app is process-wide state, so once it exists, later calls go
 * straight to sending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;

namespace RALRAREX
{
    public static class FireBasePush
    {
        private static readonly object InitLock = new object();
        /// <summary>
        /// An initialisation failure is returned as text and nothing is sent; reponse stays null.
        /// </summary>
        public static string SendFireBase(CloudMessageBody body, out object reponse)
        {
            reponse = null;
            lock (InitLock)
            {
                if (FirebaseApp.DefaultInstance == null)
                {
                    var v = InitFirebaseApp();
                    if (v.Length > 0)
                        return v;

                }
            }

            return SendNotification(body,out reponse);
        }

        private static string InitFirebaseApp()
        {
            try 
            {
                var GoogleCredentialFile = Common.GetSettingWithDefault("GOOGLE_CREDENTIAL_FILE", "");

                var scopes = new string[] { "https://www.googleapis.com/auth/firebase.messaging" };

                // The setting is resolved against the application base directory; an empty setting
                // yields the directory itself, which fails the File.Exists check.
                GoogleCredentialFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GoogleCredentialFile);

                if (!File.Exists(GoogleCredentialFile))
                {
                    return "File cấu hình json GoogleCredential không tồn tại. Key: GOOGLE_CREDENTIAL_FILE. Path: " + GoogleCredentialFile;
                }

                // Create registers the default instance that FirebaseMessaging.DefaultInstance
                // uses when sending; the credential is limited to the messaging scope.
                FirebaseApp.Create(new AppOptions()
                {
                    Credential = GoogleCredential.FromFile(GoogleCredentialFile).CreateScoped(scopes),
                    ServiceAccountId = "YOUR_SERVICE_ACCOUNT_ID",
                    ProjectId = "YOUR_FIREBASE_PROJECT_ID"
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, without the stack trace.
                return ex.Message;
            }
            return "";
        }

        private static string SendNotification(CloudMessageBody body,out object response)
        {
            Dictionary<string, string> payload = new Dictionary<string, string>();
            // The deep link travels in the data payload under the key 'go' and is added only when
            // it is non-empty.
            if (!string.IsNullOrEmpty(body.DeepLink))
            {
                payload.Add("go", body.DeepLink);
            }

            var message = new MulticastMessage()
            {
                Tokens = body.Tokens,
                Notification = new FirebaseAdmin.Messaging.Notification
                {
                    Title = body.Title,
                    Body = body.Body
                },
                Data = payload
            };

            // Blocks on the async send and hands back the batch response, whose per-token results
            // show which tokens failed. Exceptions from the send are not caught here and reach the
            // caller of SendFireBase.
            response = FirebaseMessaging.DefaultInstance.SendEachForMulticastAsync(message).Result;

            return "";
        }

        /// <summary>
        /// Sends one message per token with an Android notification sound. It stops at the first
        /// token that throws or returns no message id, and response is always null.
        /// </summary>
        private static string SendNotificationPerToken(CloudMessageBody model, out object response)
        {

            response = null;
            foreach (var deviceToken in model.Tokens)
            {
                try
                {
                    var message = new Message()
                    {
                        Notification = new FirebaseAdmin.Messaging.Notification
                        {
                            Title = model.Title,
                            Body = model.Body,
                        },
                        Data = new Dictionary<string, string>
                        {
                        },
                        Token = deviceToken,
                        Android = new AndroidConfig
                        {
                            Notification = new AndroidNotification
                            {
                                Title = model.Title,
                                Body = model.Body,
                                Sound = "Default",
                            },
                        },
                    };

                    var messageId = FirebaseMessaging.DefaultInstance.SendAsync(message).Result;

                    if (string.IsNullOrEmpty(messageId))
                    {
                        return deviceToken + " Device Token caused an error " + messageId;
                    }

                }
                catch (Exception exception)
                {
                    return string.Format("Error while creating notification {0}", exception);
                }
            }

            return "";
        }
    }

    public class CloudMessageBody
    {
       /// <summary>
       /// Device registration tokens; the multicast path sends to all of them in a single request.
       /// </summary>
       public List<string> Tokens { get; set; }
        public string Title { get; set; }

        public string Body { get; set; }

        // deeplink
        public string DeepLink { get; set; }
    }
}
