/*
 * Reads SharePoint list changes for webhook notifications and e-mails a summary of published
 * items. AddNotificationToQueue puts a notification on a storage queue as JSON.
 * ProcessNotification opens an app-only context for the notified site, finds the subscribed list,
 * reads its changes in pages starting from a stored change token, and passes each item change to
 * DoWork. The last change token seen is kept in table storage: one row per subscription, keyed by
 * subscription id with the fixed row key "tokenchanges". Every table method gets its table through
 * GetOrCreateTable.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using DordeVio.Models;
using DordeVio.MeldeviaServices;

namespace DordeVio.Managers
{
    public class ChangeManager
    {

        /// <summary>
        /// The queue that AddNotificationToQueue writes to; anything reading these notifications
        /// must use the same name.
        /// </summary>
        public const string StorageQueueName = "sharepointlistwebhookevent";
        /// <summary>
        /// Set by Cc_ExecutingWebRequest each time the context sends a request, so it holds the
        /// token of the latest request.
        /// </summary>
        private string accessToken;
        
        public void AddNotificationToQueue(string storageConnectionString, NotificationModel notification)
        {
          
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(storageConnectionString);
            var queueClient = storageAccount.CreateCloudQueueClient();

            var queue = queueClient.GetQueueReference(StorageQueueName);

            // Creates the queue the first time, so AddMessage does not fail on a new storage
            // account.
            queue.CreateIfNotExists();


            queue.AddMessage(new Microsoft.WindowsAzure.Storage.Queue.CloudQueueMessage(JsonConvert.SerializeObject(notification)));
        }

        public void ProcessNotification(NotificationModel notification)
        {

            // Declared outside the try so the finally block can dispose it even when setup throws.
            ClientContext cc = null;
          

            try
            {
                //Get Client
                MeldeviaClientContextFactory meldeviaClientContextFactory = new MeldeviaClientContextFactory();


                // Joins the TenantSiteUrl app setting and the notification's relative site path
                // with one slash.
                string siteUrl = string.Format("{0}/{1}", ConfigurationManager.AppSettings["TenantSiteUrl"], notification.SiteUrl);
                cc = meldeviaClientContextFactory.GetAppOnlyClientContext(siteUrl);
                // The handler runs before each request this context sends and saves its bearer
                // token into accessToken.
                cc.ExecutingWebRequest += Cc_ExecutingWebRequest;


                //the lists of the web the notification belongs to
                var lists = cc.Web.Lists;


                // Throws if Resource is not a GUID; the outer catch logs it and no token is saved.
                Guid listId = new Guid(notification.Resource);

                //the resource property holds the id of the subscribed list
                IEnumerable<List> foundLists = cc.LoadQuery(lists.Where(lst => lst.Id == listId));
                // Looks the list up by id in one round trip; a deleted list gives no result
                // instead of an exception.
                cc.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");

                List changeList = foundLists.FirstOrDefault();

                if (changeList == null)
                {
                    // Returns without saving a token; the finally block still disposes the
                    // context.
                    return;
                }
                // create query for the list
                ChangeQuery changeQuery = new ChangeQuery(false, true);
                changeQuery.Item = true;

                //maximum number of changes fetched per round
                changeQuery.FetchLimit = 1000;

                //the change token to start fetching from
                ChangeToken lastChangeToken = null;

                // A null result means no row exists yet for this subscription.
                string lastTokenFromTable = GetLastChangeToken(new Guid(notification.SubscriptionId));

                if (lastTokenFromTable != null)
                {
                    lastChangeToken = new ChangeToken();
                    lastChangeToken.StringValue = lastTokenFromTable;
                }

                // Each pass reads at most FetchLimit changes and moves the start token past them.
                // For example, 1000 returned changes start another pass, but 250 end the loop.
                bool done = false;
                do
                {
                    //if there is no last change token, fetch the changes of the last 5 minutes
                    if (lastChangeToken == null)
                    {
                        lastChangeToken = new ChangeToken();


                        // Used only on the first run of a subscription: builds a start token from
                        // the list id and the UTC ticks of five minutes ago, so only recent
                        // changes are read.
                        lastChangeToken.StringValue = string.Format("1;3;{0};{1};-1", notification.Resource, DateTime.Now.AddMinutes(-5).ToUniversalTime().Ticks.ToString());
                    }

                    changeQuery.ChangeTokenStart = lastChangeToken;

                    //get the change on the list
                    var changes = changeList.GetChanges(changeQuery);

                    cc.Load(changes);

                    //execute the query
                    cc.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");

                    if (changes.Count > 0)
                    {
                        foreach (Change change in changes)
                        {
                            // Advances for every change, not only item changes, so the next pass
                            // and the saved token start after everything already read.
                            lastChangeToken = change.ChangeToken;

                            //changes to list items are handled by DoWork
                            if (change is ChangeItem)
                            {
                                  // DoWork catches its own exceptions, so one failing item does
                                  // not stop the loop or keep the token from being saved.
                                  DoWork(cc, changeList, change);


                            }
                        }

                        if (changes.Count < changeQuery.FetchLimit)
                        {
                            done = true;
                        }
                    }
                    else
                    {
                        done = true;
                    }
                } while (!done);


                //save the last change token into table storage
                UpdateLastChangeToken(new Guid(notification.SubscriptionId), lastChangeToken.StringValue);
            }
            catch (Exception ex)
            {
                // Any failure before this point skips UpdateLastChangeToken, so the next
                // notification starts again from the previously stored token.
                Console.WriteLine(ex.ToString());
            }

            finally
            {
                if (cc != null)
                    cc.Dispose();
            }
        }

        /// <summary>
        /// Loads the changed item with its file and publishing level, then sends an HTML e-mail
        /// through SharePoint only when the file is published. Needs a context that can still send
        /// requests, so it must run before ProcessNotification disposes it.
        /// </summary>
        private static void DoWork(ClientContext cc, List changeList, Change change)
        {

            try
            {
                ListItem item = changeList.GetItemById(((ChangeItem)change).ItemId);

                //load all the properties on the list item from sharepoint
                cc.Load(item);
                //load the file and its level on the list item
                cc.Load(item, i => i.File, i => i.File.Level);


                // One round trip fills both loads; item.File and its Level can only be read after
                // this.
                cc.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");

                //only published items are reported
                if (item.File.Level == FileLevel.Published)
                {
                  
                    // The root of the email body
                    string body = "<b>New Change in the List</b>: </br><table style='border: 1px solid black;'>";
                    // Reads the item's Title field, which the full item load made available.
                    body += "<table style='border: 1px solid black;'><tr style='color:green;'><td>ID :" + ((ChangeItem)change).ItemId + " -- </td><td><b> Action Item : " + item["Title"] + "</td></tr>";
                    body += "</table>";

                    //we will create the email properties object using the EmailProperties class
                    EmailProperties properties = new EmailProperties();
                    //we will add the list of Recipients of this email
                    properties.To = new string[] { "recipient@mail.example" };
                    //we will add the Subject of this email
                    properties.Subject = "Test : " + change.ChangeType.ToString() + " has occured on list";
                    //we will add the body of this email
                    properties.Body = body;

                    //we wil run the SendEmail method of the Utility class to send the email.
                    Utility.SendEmail(cc, properties);

                    //send the email
                    cc.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");

                }

            }


            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Upserts the stored token for a subscription. It reads the row by partition key id and
        /// row key "tokenchanges", replaces it only when the value differs, ignoring case, and
        /// inserts a new row when none exists.
        /// </summary>
        public static void UpdateLastChangeToken(Guid id, string lastChangeTokenValue)
        {
          
            CloudTable table = GetOrCreateTable();

            TableOperation retrieveOperation = TableOperation.Retrieve<CustomerEntity>(
                Convert.ToString(id), "tokenchanges");

            TableResult retrievedResult = table.Execute(retrieveOperation);
            CustomerEntity customer = (CustomerEntity)retrievedResult.Result;

            if (customer != null)
            {
                Console.WriteLine(customer.LastChangeToken + " == " + lastChangeTokenValue);

                // Skips a write when the token has not moved, for example when no changes were
                // found.
                if (!customer.LastChangeToken.Equals(lastChangeTokenValue, StringComparison.InvariantCultureIgnoreCase))
                {
                    customer.LastChangeToken = lastChangeTokenValue;

                    // Create the Replace TableOperation.
                    TableOperation updateOperation = TableOperation.Replace(customer);

                    // Execute the operation.
                    table.Execute(updateOperation);
                    Console.WriteLine("Table updated with lastChangeTokenValue UPDATE");
                }
            }
            else
            {
                // Create the Insert TableOperation.
                TableOperation insertOperation = TableOperation.Insert(new CustomerEntity(Convert.ToString(id), "tokenchanges") { LastChangeToken = lastChangeTokenValue });

                // Execute the operation.
                table.Execute(insertOperation);
                Console.WriteLine("Table updated with lastChangeTokenValue ADD");
            }
        }

        /// <summary>
        /// Takes the id as a string and uses it as the partition key as given. Does nothing when no
        /// row exists.
        /// </summary>
        public static void DeleteWebHookChangeToken(string id)
        {
            CloudTable table = GetOrCreateTable();

            TableOperation retrieveOperation = TableOperation.Retrieve<CustomerEntity>(id, "tokenchanges");
            TableResult retrievedResult = table.Execute(retrieveOperation);
            CustomerEntity customer = (CustomerEntity)retrievedResult.Result;


            if (customer != null)
            {
                // Create the Delete TableOperation.
                TableOperation deleteOperation = TableOperation.Delete(customer);

                // Execute the operation.
                table.Execute(deleteOperation);
            }
        }


        /// <summary>
        /// Filters on partition key alone and takes the first match, so any row key under that
        /// subscription id is accepted. Returns null when no row exists.
        /// </summary>
        private static string GetLastChangeToken(Guid id)
        {
            

            CloudTable table = GetOrCreateTable();

            TableQuery<CustomerEntity> tableQuery = new TableQuery<CustomerEntity>()
                .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, Convert.ToString(id)))
                .Take(1);
            Console.WriteLine("Before execution");
            // Retrieve the results.

            IEnumerable<CustomerEntity> result = table.ExecuteQuery(tableQuery);
            string returnString = null;

            if (result.Count() > 0)
            {
                returnString = result.ElementAt(0).LastChangeToken;
            }
            Console.WriteLine("After execution");
            Console.WriteLine(returnString);

            return returnString;
        }

        /// <summary>
        /// Each call reads the StorageConnectionString app setting and makes sure the token table
        /// exists, so every table method pays for that check.
        /// </summary>
        public static CloudTable GetOrCreateTable()
        {
            string storageConnectionString = System.Configuration.ConfigurationManager.AppSettings.Get("StorageConnectionString");
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(storageConnectionString);

            CloudTableClient tableClient = storageAccount.CreateCloudTableClient();

            // Retrieve a reference to the table.
            CloudTable table = tableClient.GetTableReference("MeldeviaIntranetMobileAppWebHookChangeTokens");

            // Create the table if it doesn't exist.
            table.CreateIfNotExists();

            return table;
        }

        private void Cc_ExecutingWebRequest(object sender, WebRequestEventArgs e)
        {
            // Throws if a request has no Authorization header; the exception reaches the caller of
            // ExecuteQueryRetry.
            this.accessToken = e.WebRequestExecutor.RequestHeaders.Get("Authorization").Replace("Bearer ", "");

        }
    }
}
