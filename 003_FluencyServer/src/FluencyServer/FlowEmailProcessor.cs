/*
 * Drains the outgoing email queue once per call, but only when an SMTP server is set in the server
 * settings. Each queued item is checked in turn: items without a positive ID are skipped, items
 * with no body and no subject are deleted, and items with no recipients at all are deleted. The
 * rest go to the operation processor for sending. An item is removed after a successful send or
 * once it has been queued more than three days, so an item that keeps failing is retried on later
 * calls until it expires.
 */
using Fluency.Enterprise;
using FluencyFlow.Core;
using FluencyFlow.DAL;
using System;
using WelneDex;

namespace FluencyServer
{
    /// <summary>
    /// Handles the processing of Emails
    /// </summary>
    public class FlowEmailProcessor
    {
        #region Class Properties

        private DAL _systemDal;
        private OperationProcessor _processor = null;
        private NotificationSettings _settings = new NotificationSettings();

        #endregion // Class Properties

        #region Methods

        #region Constructors

        public FlowEmailProcessor(DAL systemDal)
        {
            _systemDal = systemDal;
            _processor = new OperationProcessor(systemDal);
        }

        #endregion // Constructors

        #region Process

        /// <summary>
        /// Processes the email queue.
        /// </summary>
        public void ProcessEmailQueue()
        {
            // A null or empty SMTP server name skips the whole pass, so queued items stay
            // untouched for a later call.
            if (!string.IsNullOrEmpty(_systemDal.ServerSettings._smtpServer))
            {
                try
                {
                    //email queue retrieved
                    EmailParametersList emailList = DALOps.EmailGetQueue();

                    foreach (EmailParameters email in emailList)
                    {
                        try
                        {
                            if (email.ID < 1)
                            {
                                continue;
                            }
                            else if (string.IsNullOrWhiteSpace(email.Body) && string.IsNullOrWhiteSpace(email.Subject))
                            {
                                DALOps.EmailDeleteQueueItem(email.ID);
                                continue;
                            }
                            else if ((email.ToList.Count == 0) && (email.CCList.Count == 0) && (email.BCCList.Count == 0))
                            {
                                DALOps.EmailDeleteQueueItem(email.ID);
                                continue;
                            }
                            else if (_processor.SendEmails(email) || email.SubmitDate.AddDays(3) < DateTime.UtcNow)
                            {
                                //email processed
                                DALOps.EmailDeleteQueueItem(email.ID);
                            }
                            else
                            {
                                // After a failed send the loop pauses one minute before the next
                                // item, and the failed item stays queued.
                                System.Threading.Thread.Sleep(60000);
                            }
                        }
                        catch (Exception e)
                        {
                            // The per-item catch keeps one bad item from stopping the rest of the
                            // queue; that item stays queued, while the outer catch only covers
                            // fetching the queue.
                            _systemDal.SaveErrorLog("Error in sending emails inner: \n\tError: " + e.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    _systemDal.SaveErrorLog("Error in sending emails outer: \n\tError: " + e.ToString());
                }
            }
        }

        #endregion // Process

        #endregion // Methods
    }
}
