/*
 * Sends scheduled reminder emails about bids, project deadlines, vendor tasks and unpaid invoices,
 * one pass per call to ProcessReminders. That call reloads the notification settings and loads the
 * PM/admin user list and the accepted projects once. It then runs the bid, PM, vendor and invoice
 * passes in that order; the bid and invoice passes load their own project sets. Each reminder
 * fires only when the current UTC day of year equals the day of a computed target time, after that
 * time has passed. A flag on the project or item is persisted before the mail is sent, so repeated
 * runs on that day do not resend it. Bodies are wrapped in an HTML template by GetEmailBody, and
 * errors are written to the error log per project so one failure does not stop the rest of the
 * pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using FluencyFlow.Core;
using FluencyFlow.DAL;
using WelneDex;

namespace FluencyServer
{
    public class FlowReminderProcessor
    {
        /// <summary>
        /// Supplies the SMTP setting that gates each run and receives every error log entry; the
        /// same DAL is handed to the OperationProcessor.
        /// </summary>
        private DAL _systemDal;
        private OperationProcessor _processor;
        /// <summary>
        /// Starts as a default instance so the field is never null, and is replaced with the stored
        /// settings at the start of each run that passes the SMTP check.
        /// </summary>
        private NotificationSettings _settings = new NotificationSettings();

        public FlowReminderProcessor(DAL systemDal)
        {
            _systemDal = systemDal;
            // Built over the same DAL as this class; here it is used only to send the assembled
            // EmailParameters.
            _processor = new OperationProcessor(systemDal);
        }

        /// <summary>
        /// Entry point for one reminder pass, meant to be called repeatedly; the once-per-day date
        /// windows and persisted flags make repeated calls within a day harmless.
        /// </summary>
        public void ProcessReminders()
        {
            // With no SMTP server configured the whole pass is skipped, including the settings
            // reload, so no flags are set and nothing is logged.
            if (!string.IsNullOrEmpty(_systemDal.ServerSettings._smtpServer))
            {
                // Reloaded on every run so changed reminder settings take effect on the next pass
                // without rebuilding this object.
                _settings = NotificationSettings.GetNotificationSettings();

                // This list of PMs and admins is the fallback recipient set for every PM-facing
                // reminder in the bid and PM passes.
                var pms = DALOps.WSTUserGetAllPM_Admins();
                SendBidReminders(pms);
                // Only accepted projects feed the PM and vendor passes; bid reminders use
                // pending-approval projects and invoice reminders use invoiced projects, each
                // fetched inside its own method.
                var projList = DALOps.WSTProjectGetProjects(new GetProjectParams {ProjState = ProjectState.Accepted});
                SendPMReminders(projList, pms);
                SendVendorReminders(projList);
                SendInvoiceReminders();
            }
        }

        #region BID REMINDERS

        /// <summary>
        /// Runs three independent stages over the pending-approval projects, keyed on
        /// ProgressState: Submitted without an initial bid, BidCompleted awaiting the client, and
        /// Approved awaiting final approval. Each stage has its own enable setting, date field and
        /// Reminded flag.
        /// </summary>
        private void SendBidReminders(List<WSTUser3> pms)
        {
            // The outer try only catches a failure of the project fetch or stage setup; each
            // project inside a stage has its own try so one bad project does not block the others.
            try
            {
                var projs = DALOps.WSTProjectGetProjects(new GetProjectParams { ProjState = ProjectState.PendingApproval });
                if (_settings.RemindInitialBid)
                {
                    foreach (var p in projs)
                    {
                        if (p.ProgressState == ProjectState.Submitted)
                        {
                            try
                            {
                                // Once this flag is stored the project is skipped on later runs;
                                // the list item still carries the flag value that was loaded at
                                // the start of the run.
                                if (!p.RemindedPendingBid)
                                {
                                    // Fires on the calendar day after upload, once the upload time
                                    // of day has passed. Example: upload day 100 at 10:00 gives a
                                    // target of day 101 at 10:00; a run at 12:00 on day 101 sends,
                                    // a run at 09:00 on day 101 waits, and any run on day 102
                                    // never sends because the day-of-year check fails.
                                    if (DateTime.UtcNow > p.UploadDate.AddDays(1) && DateTime.UtcNow.DayOfYear == p.UploadDate.AddDays(1).DayOfYear)
                                    {
                                        // The project is reloaded by ID and the flag is saved
                                        // before any mail is built, so an error while sending
                                        // still leaves the reminder marked as done and it is not
                                        // retried.
                                        var wstProject = DALOps.WSTProjectGetForID(p.ProjectID, false, false);
                                        wstProject.RemindedPendingBid = true;
                                        DALOps.WSTProjectUpdate(wstProject, false);

                                        var emailParams = new EmailParameters();
                                        emailParams.Body =
                                            "Dear project manager,<br/><br/>" +
                                            "Project " + WebUtility.HtmlEncode(p.ProjectName) + ", ID: " + p.ProjectID + " was submitted 24 hours ago and is still waiting for an initial bid." +
                                            "<br/><br/>Please check FluencyFlow for additional information.";
                                        // Client ID -1 selects the default reminder template;
                                        // GetEmailBody returns the plain body if no template can
                                        // be used.
                                        emailParams.Body = GetEmailBody(emailParams.Body, TemplateType.Reminder_default, -1);
                                        emailParams.Subject = "FluencyFlow bid process delayed";
                                        // Projects with named PMs mail only those of them that are
                                        // still users. Otherwise every PM and admin is mailed.
                                        if (p.PmUsernames.Count > 0)
                                        {
                                            foreach (var pmUsername in p.PmUsernames)
                                            {
                                                var pmUser = DALOps.WSTUserGetForUserName(pmUsername, false);
                                                if (pmUser != null)
                                                    emailParams.ToList.Add(pmUser.Email);
                                            }
                                        }
                                        // Covers both a project with no named PMs and one whose
                                        // named PMs were all missing, so the mail always has at
                                        // least the PM/admin list as recipients.
                                        if (emailParams.ToList.Count == 0)
                                        {
                                            foreach (var pm in pms)
                                            {
                                                emailParams.ToList.Add(pm.Email);
                                            }
                                        }
                                        _processor.SendEmails(emailParams);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _systemDal.SaveErrorLog("Error in processing pending bids: " + ex.ToString());
                            }
                        }
                    }
                }

                if (_settings.RemindClientBid)
                {
                    foreach (var p in projs)
                    {
                        // The client stage mails the client user rather than PMs, so it does not
                        // use the PM fallback list.
                        if (p.ProgressState == ProjectState.BidCompleted)
                        {
                            try
                            {
                                // A BidApprovedDate still at DateTime.MinValue means no bid
                                // approval was recorded, so the date window is not evaluated for
                                // that project.
                                if (!p.RemindedClientBid && p.BidApprovedDate > DateTime.MinValue)
                                {
                                    if (DateTime.UtcNow > p.BidApprovedDate.AddDays(1) && DateTime.UtcNow.DayOfYear == p.BidApprovedDate.AddDays(1).DayOfYear)
                                    {
                                        var wstProject = DALOps.WSTProjectGetForID(p.ProjectID, false, false);
                                        wstProject.RemindedClientBid = true;
                                        DALOps.WSTProjectUpdate(wstProject, false);

                                        // The default PM may be null and is handled below; a
                                        // client that cannot be found makes the FullName access
                                        // throw, which ends this project in the catch after its
                                        // flag has already been saved.
                                        var pm = DALOps.WSTUserGetForUserName(p.GetDefaultPMUsername(),false);
                                        var client = DALOps.ClientUserGetForUserName(p.ClientUserUsername, false);
                                        var emailParams = new EmailParameters();
                                        emailParams.Body =
                                            "Dear " + WebUtility.HtmlEncode(client.FullName) + ",<br/><br/>" +
                                            "A bid has been made on your project: " + WebUtility.HtmlEncode(p.ProjectName) + ". Please log into your translation portal to review the bid.";
                                        if (pm != null)
                                        {
                                            emailParams.Body += "<br/><br/> Please notify " + WebUtility.HtmlEncode(pm.FullName) + " (" + WebUtility.HtmlEncode(pm.Email) + ") with any questions.";
                                            // The default PM gets a blind copy and is named in the
                                            // body so the client knows whom to contact.
                                            emailParams.BCCList.Add(pm.Email);
                                        }
                                        // Uses the client's own reminder template, and
                                        // GetEmailBody falls back to the default template when
                                        // that client has none.
                                        emailParams.Body = GetEmailBody(emailParams.Body, TemplateType.Reminder_client, client.ClientId);
                                        emailParams.Subject = "Please review the bid on your FluencyFlow project";
                                        emailParams.ToList.Add(client.Email);
                                        _processor.SendEmails(emailParams);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _systemDal.SaveErrorLog("Error in processing client bids: " + ex.ToString());
                            }
                        }
                    }
                }

                if (_settings.RemindFinalBid)
                {
                    foreach (var p in projs)
                    {
                        if (p.ProgressState == ProjectState.Approved)
                        {
                            try
                            {
                                // ClientApprovedDate at DateTime.MinValue means the client
                                // approval was never recorded, so no final-bid reminder is
                                // considered.
                                if (!p.RemindedFinalBid && p.ClientApprovedDate > DateTime.MinValue)
                                {
                                    // Same one-day window as the other stages, measured from the
                                    // client approval time instead of the upload time.
                                    if (DateTime.UtcNow > p.ClientApprovedDate.AddDays(1) && DateTime.UtcNow.DayOfYear == p.ClientApprovedDate.AddDays(1).DayOfYear)
                                    {
                                        var wstProject = DALOps.WSTProjectGetForID(p.ProjectID, false, false);
                                        wstProject.RemindedFinalBid = true;
                                        DALOps.WSTProjectUpdate(wstProject, false);

                                        var emailParams = new EmailParameters();
                                        emailParams.Body =
                                            "Dear project manager,<br/><br/>" +
                                            "Project " + WebUtility.HtmlEncode(p.ProjectName) + ", ID: " + p.ProjectID + " was approved by the client 24 hours ago and is still waiting final approval." +
                                            "<br/><br/>Please check FluencyFlow for additional information.";
                                        emailParams.Body = GetEmailBody(emailParams.Body, TemplateType.Reminder_default, -1);
                                        emailParams.Subject = "FluencyFlow bid process delayed";
                                        if (p.PmUsernames.Count > 0)
                                        {
                                            foreach (var pmUsername in p.PmUsernames)
                                            {
                                                var pmUser = DALOps.WSTUserGetForUserName(pmUsername, false);
                                                if (pmUser != null)
                                                    emailParams.ToList.Add(pmUser.Email);
                                            }
                                        }
                                        if (emailParams.ToList.Count == 0)
                                        {
                                            foreach (var pm in pms)
                                            {
                                                emailParams.ToList.Add(pm.Email);
                                            }
                                        }

                                        _processor.SendEmails(emailParams);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _systemDal.SaveErrorLog("Error in processing final bids: " + ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _systemDal.SaveErrorLog("Error in processing delayed bids: " + ex.ToString());
            }
        }

        #endregion

        #region PM REMINDERS

        /// <summary>
        /// Runs five independent PM checks over the same accepted projects; each has its own
        /// setting and flag, so their order only decides the order in which mails go out within a
        /// run.
        /// </summary>
        private void SendPMReminders(List<WSTProject3> projects, List<WSTUser3> pms)
        {
            SendFileNotStartedNotification(projects,pms);
            ProcessPMSeventyTwo(projects,pms);
            ProcessPMFourtyEight(projects, pms);
            ProcessPMTwentyFour(projects, pms);
            ProcessPMOverdue(projects, pms);
        }
    
        private void SendFileNotStartedNotification(List<WSTProject3> projects, List<WSTUser3> pms)
        {
            // A value of -1 disables this notice; 0 would target the project start day itself, and
            // larger values shift the target day by that many days.
            if (_settings.NotifyPMNoVendorActivityDays > -1)
            {
                foreach (var p in projects)
                {
                    try
                    {
                        if (!p.NoStartNotificationSent)
                        {
                            // Example with a setting of 2: a start on day 50 at 08:00 targets day
                            // 52 at 08:00, so only a run on day 52 after 08:00 sends.
                            if (DateTime.UtcNow > p.ProjectStartDate.AddDays(_settings.NotifyPMNoVendorActivityDays) && DateTime.UtcNow.DayOfYear ==
                                p.ProjectStartDate.AddDays(_settings.NotifyPMNoVendorActivityDays).DayOfYear)
                            {
                                // The flag is saved before the unstarted items are counted, so a
                                // project whose items are all started on the target day is marked
                                // and never checked again.
                                var wstProject = DALOps.WSTProjectGetForID(p.ProjectID, false, false);
                                wstProject.NoStartNotificationSent = true;
                                DALOps.WSTProjectUpdate(wstProject, false);
                                var unstartedItems = DALOps.WSTFileItemGetUnstartedItemsForProject(p.ProjectID);
                                if (unstartedItems.Count > 0)
                                {
                                    var content = new StringBuilder("Dear project manager,<br/><br/>One or more items in the project " + WebUtility.HtmlEncode(p.ProjectName) + ", have not been assigned or the vendor has not started on the assignment yet:<br /> ");
                                    // Each unstarted ID costs three lookups (item, file, assigned
                                    // user) to build one line of the listing.
                                    foreach (var itemID in unstartedItems)
                                    {
                                        var item = DALOps.WSTFileItemGetForItemID(itemID, false);
                                        var file = DALOps.WSTFileGetForID(item.FileID,false,false);
                                        var user = DALOps.WSTUserGetForUserName(item.Username, false);
                                        // An item whose username does not resolve to a user is
                                        // listed as not assigned; otherwise it is listed with the
                                        // assignee's name and email as assigned but not started.
                                        if (user != null)
                                        {
                                            content.AppendLine("-Item: " + WebUtility.HtmlEncode(file.Filename) + " Status: checked in Task: " + WebUtility.HtmlEncode(item.TranslationLevel) + " Assigned to " + WebUtility.HtmlEncode(user.FirstName) + " " + WebUtility.HtmlEncode(user.LastName) + " Username: " + WebUtility.HtmlEncode(item.Username) + " Email: " + WebUtility.HtmlEncode(user.Email) + " has not been started<br/>");
                                        }
                                        else
                                        {
                                            content.AppendLine("-Item: " + WebUtility.HtmlEncode(file.Filename) + " Task: " + WebUtility.HtmlEncode(item.TranslationLevel) + " has not been assigned<br/>");
                                        }
                                    }

                                    // The configured day count is printed with one decimal place
                                    // so the PM can see which setting produced the notice.
                                    content.AppendLine("<br/><br/>(FluencyFlow is set to notify project managers if there is no activity on an assignment, " + NumberFormat.FormatDecimalXDecPlaces(_settings.NotifyPMNoVendorActivityDays, 1, true) + " day(s) after a project starts.)");

                                    var emailParams = new EmailParameters();
                                    emailParams.Body = content.ToString();
                                    emailParams.Body = GetEmailBody(emailParams.Body, TemplateType.Reminder_default, -1);
                                    emailParams.Subject = "FluencyFlow Task not started notification";
                                    // Same recipient rule as the bid reminders: named PMs that
                                    // still exist, else every PM and admin.
                                    if (p.PmUsernames.Count > 0)
                                    {
                                        foreach (var pmUsername in p.PmUsernames)
                                        {
                                            var pmUser = DALOps.WSTUserGetForUserName(pmUsername, false);
                                            if (pmUser != null)
                                                emailParams.ToList.Add(pmUser.Email);
                                        }
                                    }
                                    if (emailParams.ToList.Count == 0)
                                    {
                                        foreach (var pm in pms)
                                        {
                                            emailParams.ToList.Add(pm.Email);
                                        }
                                    }

                                    _processor.SendEmails(emailParams);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _systemDal.SaveErrorLog("Error in sending project not started reminders: " + ex.ToString());
                    }
                }
            }
        }

        private void ProcessPMSeventyTwo(List<WSTProject3> projects, List<WSTUser3> pms)
        {
            if (_settings.NotifyPMSeventyTwo)
            {
                foreach (var p in projects)
                {
                    try
                    {
                        if (!p.SeventyTwoReminderSent)
                        {
                            // Fires on the day three calendar days before the deadline day, once
                            // the deadline's time of day has passed. Example: deadline day 200 at
                            // 15:00; at 16:00 on day 197 now+3 is day 200 at 16:00, later than the
                            // deadline and on the same day, so it sends; at 14:00 on day 197 it
                            // waits; on day 198 the day check fails.
                            if (DateTime.UtcNow.AddDays(3) > p.ProjectDeadline && DateTime.UtcNow.AddDays(3).DayOfYear ==
                                p.ProjectDeadline.DayOfYear)
                            {
                                // As in the other reminders, the flag is persisted before sending
                                // so a later run cannot send the 72-hour notice twice.
                                var wstProject = DALOps.WSTProjectGetForID(p.ProjectID, false, false);
                                wstProject.SeventyTwoReminderSent = true;
                                DALOps.WSTProjectUpdate(wstProject, false);
                                var emailParams = new EmailParameters();
                                emailParams.Body =
                                    "Dear project manager,<br/><br/>" +
                                    "Project " + WebUtility.HtmlEncode(p.ProjectName) + ", ID: " + p.ProjectID + " will be due in 72 hours." +
                                    "<br/><br/>Please check FluencyFlow for additional information." +
                                    "<br/><br/>(FluencyFlow is set to notify project managers 72 hours before the project deadline)";
                                emailParams.Body = GetEmailBody(emailParams.Body, TemplateType.Reminder_default, -1);
                                emailParams.Subject = "Project Timeline Reminder - 72 hrs";
                                if (p.PmUsernames.Count > 0)
                                {
                                    foreach (var pmUsername in p.PmUsernames)
                                    {
                                        var pmUser = DALOps.WSTUserGetForUserName(pmUsername, false);
                                        if (pmUser != null)
                                            emailParams.ToList.Add(pmUser.Email);
                                    }
                                }
                                if (emailParams.ToList.Count == 0)
                                {
                                    foreach (var pm in pms)
                                    {
                                        emailParams.ToList.Add(pm.Email);
                                    }
                                }

                                _processor.SendEmails(emailParams);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _systemDal.SaveErrorLog("Error in sending project due reminders: " + ex.ToString());
                    }
                }
            }
        }

        private void ProcessPMFourtyEight(List<WSTProject3> projects, List<WSTUser3> pms)
        {
            if (_settings.NotifyPMFourtyEight)
            {
                foreach (var p in projects)
                {
                    try
                    {
                        if (!p.FourtyEightReminderSent)
                        {
                            // Same rule as the 72-hour check with a two-day offset: it sends on
                            // the day two days before the deadline day, after the deadline's time
                            // of day.
                            if (DateTime.UtcNow.AddDays(2) > p.ProjectDeadline && DateTime.UtcNow.AddDays(2).DayOfYear ==
                                p.ProjectDeadline.DayOfYear)
                            {
                                var wstProject = DALOps.WSTProjectGetForID(p.ProjectID, false, false);
                                wstProject.FourtyEightReminderSent = true;
                                DALOps.WSTProjectUpdate(wstProject, false);
                                var emailParams = new EmailParameters();
                                emailParams.Body =
                                    "Dear project manager,<br/><br/>" +
                                    "Project " + WebUtility.HtmlEncode(p.ProjectName) + ", ID: " + p.ProjectID + " will be due in 48 hours." +
                                    "<br/><br/>Please check FluencyFlow for additional information."+
                                    "<br/><br/>(FluencyFlow is set to notify project managers 48 hours before the project deadline)";
                                emailParams.Body = GetEmailBody(emailParams.Body, TemplateType.Reminder_default, -1);
                                emailParams.Subject = "Project Timeline Reminder - 48 hrs";
                                if (p.PmUsernames.Count > 0)
                                {
                                    foreach (var pmUsername in p.PmUsernames)
                                    {
                                        var pmUser = DALOps.WSTUserGetForUserName(pmUsername, false);
                                        if (pmUser != null)
                                            emailParams.ToList.Add(pmUser.Email);
                                    }
                                }
                                if (emailParams.ToList.Count == 0)
                                {
                                    foreach (var pm in pms)
                                    {
                                        emailParams.ToList.Add(pm.Email);
                                    }
                                }

                                _processor.SendEmails(emailParams);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _systemDal.SaveErrorLog("Error in sending project due reminders: " + ex.ToString());
                    }
                }
            }
        }

        private void ProcessPMTwentyFour(List<WSTProject3> projects, List<WSTUser3> pms)
        {
            if (_settings.NotifyPMTwentryFour)
            {
                foreach (var p in projects)
                {
                    try
                    {
                        if (!p.TwentyFourReminderSent)
                        {
                            // One-day offset: it sends on the day before the deadline day, once
                            // the current time passes the deadline's time of day.
                            if (DateTime.UtcNow.AddDays(1) > p.ProjectDeadline && DateTime.UtcNow.AddDays(1).DayOfYear ==
                                p.ProjectDeadline.DayOfYear)
                            {
                                var wstProject = DALOps.WSTProjectGetForID(p.ProjectID, false, false);
                                wstProject.TwentyFourReminderSent = true;
                                DALOps.WSTProjectUpdate(wstProject, false);
                                var emailParams = new EmailParameters();
                                emailParams.Body =
                                    "Dear project manager,<br/><br/>" +
                                    "Project " + WebUtility.HtmlEncode(p.ProjectName) + ", ID: " + p.ProjectID + " will be due in 24 hours." +
                                    "<br/><br/>Please check FluencyFlow for additional information."+
                                    "<br/><br/>(FluencyFlow is set to notify project managers 24 hours before the project deadline)";
                                emailParams.Body = GetEmailBody(emailParams.Body, TemplateType.Reminder_default, -1);
                                emailParams.Subject = "Project Timeline Reminder - 24 hrs";
                                if (p.PmUsernames.Count > 0)
                                {
                                    foreach (var pmUsername in p.PmUsernames)
                                    {
                                        var pmUser = DALOps.WSTUserGetForUserName(pmUsername, false);
                                        if (pmUser != null)
                                            emailParams.ToList.Add(pmUser.Email);
                                    }
                                }
                                if (emailParams.ToList.Count == 0)
                                {
                                    foreach (var pm in pms)
                                    {
                                        emailParams.ToList.Add(pm.Email);
                                    }
                                }

                                _processor.SendEmails(emailParams);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _systemDal.SaveErrorLog("Error in sending project due reminders: " + ex.ToString());
                    }
                }
            }
        }

        private void ProcessPMOverdue(List<WSTProject3> projects, List<WSTUser3> pms)
        {
            if (_settings.NotifyPMOverDue)
            {
                foreach (var p in projects)
                {
                    try
                    {
                        if (!p.OverdueReminderSent)
                        {
                            // Rolled-back projects are excluded here but not in the 72, 48 and 24
                            // hour checks, so they can still get the earlier deadline reminders.
                            if (DateTime.UtcNow > p.ProjectDeadline && !p.IsRolledBack)
                            {
                                // Sends only on the deadline's own day of year; a pass that first
                                // runs on a later day finds the project past due but on another
                                // day and sends nothing.
                                if (DateTime.UtcNow.DayOfYear == p.ProjectDeadline.DayOfYear)
                                {
                                    var wstProject = DALOps.WSTProjectGetForID(p.ProjectID, false, false);
                                    wstProject.OverdueReminderSent = true;
                                    DALOps.WSTProjectUpdate(wstProject, false);
                                    var emailParams = new EmailParameters();
                                    emailParams.Body =
                                        "Dear project manager,<br/><br/>" +
                                        "Project " + WebUtility.HtmlEncode(p.ProjectName) + ", ID: " + p.ProjectID + " is now overdue." +
                                        "<br/><br/>Please check FluencyFlow for additional information." +
                                        "<br/><br/>(FluencyFlow is set to notify project managers when a project is overdue)";
                                    emailParams.Body = GetEmailBody(emailParams.Body, TemplateType.Reminder_default, -1);
                                    emailParams.Subject = "Project Overdue";
                                    if (p.PmUsernames.Count > 0)
                                    {
                                        foreach (var pmUsername in p.PmUsernames)
                                        {
                                            var pmUser = DALOps.WSTUserGetForUserName(pmUsername, false);
                                            if (pmUser != null)
                                                emailParams.ToList.Add(pmUser.Email);
                                        }
                                    }
                                    if (emailParams.ToList.Count == 0)
                                    {
                                        foreach (var pm in pms)
                                        {
                                            emailParams.ToList.Add(pm.Email);
                                        }
                                    }

                                    _processor.SendEmails(emailParams);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _systemDal.SaveErrorLog("Error in sending project overdue reminders: " + ex.ToString());
                    }
                }
            }
        }

        #endregion

        #region VENDOR REMINDERS

        /// <summary>
        /// Vendor reminders go to the user assigned to each task, with the project's default PM as
        /// reply-to; pending notices run before overdue notices.
        /// </summary>
        private void SendVendorReminders(List<WSTProject3> projects)
        {
            SendFileItemPendingNotifications(projects);
            SendFileItemOverdueNotifications(projects);
        }

        /// <summary>
        /// For each non-rolled-back project, looks at every file that is not finished and mails the
        /// assignee of the first eligible item whose due-soon day is today.
        /// </summary>
        private void SendFileItemPendingNotifications(List<WSTProject3> projects)
        {
            // A value of -1 turns vendor due-soon notices off; other values set how many days
            // before the item deadline the notice is sent.
            if (_settings.NotifyVendorDays > -1)
            {
                foreach (var project in projects)
                {
                    try
                    {
                        if (!project.IsRolledBack)
                        {
                            // Looked up once per project and used only as reply-to for every
                            // vendor mail in that project; a null PM leaves the reply-to unset.
                            var pm = DALOps.WSTUserGetForUserName(project.GetDefaultPMUsername(), false);
                            var wstFiles = DALOps.WSTFileGetForProject(project.ProjectID, false, true);
                            foreach (var file in wstFiles)
                            {
                                // Files at 99 percent progress or above are treated as done and
                                // skipped.
                                if (file.Progress < 99)
                                {
                                    // Items are taken in version order from a copied list, so the
                                    // break below stops at the lowest version that qualifies.
                                    foreach (var item in file.FileItems.OrderBy(o => o.VersionNumber).ToList())
                                    {
                                        // Only incomplete items at the file's current assignment
                                        // level with an assigned username qualify; levels are
                                        // compared after trimming, so padding differences do not
                                        // stop a match.
                                        if (!item.PendingNotified && !item.Complete &&
                                            file.TranslationLevelAssign.Trim() ==
                                            item.TranslationLevel.Trim() && !string.IsNullOrWhiteSpace(item.Username))
                                        {
                                            // Example with NotifyVendorDays of 2: an item due day
                                            // 300 at 17:00 qualifies on day 298 after 17:00, when
                                            // now plus two days passes the deadline on the same
                                            // day of year.
                                            if (DateTime.UtcNow.AddDays(_settings.NotifyVendorDays) > item.ItemDeadline &&
                                                DateTime.UtcNow.AddDays(_settings.NotifyVendorDays).DayOfYear ==
                                                item.ItemDeadline.DayOfYear)
                                            {
                                                // The local copy is marked as well as the stored
                                                // item, so this in-memory item also reads as
                                                // notified for the rest of the run.
                                                item.PendingNotified = true;
                                                DALOps.WSTFileItemSetPendingNotified(item.ItemID, true);
                                                var user = DALOps.WSTUserGetForUserName(item.Username, false);
                                                if (user != null)
                                                {
                                                    var emailParams = new EmailParameters();

                                                    emailParams.Body =
                                                        "Dear " + WebUtility.HtmlEncode(user.FirstName) + ",<br/><br/>" +
                                                        "A task (" + WebUtility.HtmlEncode(item.TranslationLevel) + ") in project " +
                                                        WebUtility.HtmlEncode(project.ProjectName) + " (task ID: " + item.ItemID +
                                                        "), which has been assigned to you, will be due in " +
                                                        _settings.NotifyVendorDays +" day(s).<br/><br/>" +
                                                        "Please log in to the FluencyFlow portal to see the status of this item.<br/><br/>" +
                                                        "(Please note that late tasks may affect your rating for new assignments.)";
                                                    emailParams.Body = GetEmailBody(emailParams.Body, TemplateType.Reminder_default, -1);
                                                    emailParams.Subject = LanguageResource.AddCapToFirstLetter(item.TranslationLevel) + " Project task due soon";
                                                    emailParams.ToList.Add(user.Email);
                                                    // The mail is flagged as priority only when the
                                                    // notice comes one day before the deadline.
                                                    emailParams.IsPriority = _settings.NotifyVendorDays == 1;

                                                    if (pm != null)
                                                    {
                                                        emailParams.ReplyToEmail = pm.Email;
                                                        emailParams.ReplyToName = pm.FullName;
                                                    }

                                                    // An audit entry is written for each vendor notice
                                                    // before the mail is sent, naming the user, item and
                                                    // file.
                                                    DALOps.SecurityAuditEntry(item.Username, item.ItemID, Fluency.Enterprise.QueryType.VendorInternalNotifyPending, "File ID: " + file.FileID);
                                                    _processor.SendEmails(emailParams);
                                                }

                                                // Ends the scan of this file after the first
                                                // matching item, even when its user was not found,
                                                // so at most one vendor notice per file is sent each
                                                // run.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _systemDal.SaveErrorLog("Error in sending vendor pending reminders: " + ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Same scan as the pending notices, but it fires on the item's deadline day once the
        /// deadline time has passed, and it is controlled by a true/false setting rather than a day
        /// count.
        /// </summary>
        private void SendFileItemOverdueNotifications(List<WSTProject3> projects)
        {
            if (_settings.NotifyVendorOverDue)
            {
                foreach (var project in projects)
                {
                    try
                    {
                        if (!project.IsRolledBack)
                        {
                            var pm = DALOps.WSTUserGetForUserName(project.GetDefaultPMUsername(), false);
                            var wstFiles = DALOps.WSTFileGetForProject(project.ProjectID, false, true);
                            foreach (var file in wstFiles)
                            {
                                if (file.Progress < 99)
                                {
                                    foreach (var item in file.FileItems.OrderBy(o=>o.VersionNumber).ToList())
                                    {
                                        if (!item.OverdueNotified && !item.Complete && file.TranslationLevelAssign.Trim() ==
                                            item.TranslationLevel.Trim() && !string.IsNullOrWhiteSpace(item.Username))
                                        {
                                            // Example: an item due day 300 at 17:00 is noticed
                                            // only by a run on day 300 after 17:00; runs on day
                                            // 301 or later do not match the day check.
                                            if (DateTime.UtcNow > item.ItemDeadline &&
                                                DateTime.UtcNow.DayOfYear ==
                                                item.ItemDeadline.DayOfYear)
                                            {
                                                // Only the stored flag is set; unlike the pending
                                                // pass the in-memory item is left unchanged, which
                                                // does not matter because the break below leaves the
                                                // file.
                                                DALOps.WSTFileItemSetOverdueNotified(item.ItemID, true);
                                                var user = DALOps.WSTUserGetForUserName(item.Username, false);
                                                if (user != null)
                                                {
                                                    var emailParams = new EmailParameters();

                                                    emailParams.Body =
                                                       "Dear " + WebUtility.HtmlEncode(user.FirstName) + ",<br/><br/>" +
                                                        "A task (" + WebUtility.HtmlEncode(item.TranslationLevel) + ") in project " +
                                                        WebUtility.HtmlEncode(project.ProjectName) + " (item ID: " + item.ItemID +
                                                        "), which has been assigned to you, is now due.<br/><br/>" +
                                                        "Please log in to the FluencyFlow portal to see the status of this item.<br/><br/>" +
                                                        "(Please note that late tasks may affect your rating for new assignments.)";
                                                    emailParams.Body = GetEmailBody(emailParams.Body, TemplateType.Reminder_default, -1);
                                                    emailParams.Subject = LanguageResource.AddCapToFirstLetter(item.TranslationLevel) + " Project task overdue";
                                                    emailParams.ToList.Add(user.Email);
                                                    // Overdue notices are always sent as priority mail.
                                                    emailParams.IsPriority = true;

                                                    if (pm != null)
                                                    {
                                                        emailParams.ReplyToEmail = pm.Email;
                                                        emailParams.ReplyToName = pm.FullName;
                                                    }

                                                    DALOps.SecurityAuditEntry(item.Username, item.ItemID, Fluency.Enterprise.QueryType.VendorInternalNotifyOverdue, "File ID: " + file.FileID);
                                                    _processor.SendEmails(emailParams);
                                                }

                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _systemDal.SaveErrorLog("Error in sending vendor overdue reminders: " + ex.ToString());
                    }
                }
            }
        }

        #endregion

        #region INVOICING

        /// <summary>
        /// Mails the client of each invoiced project once, on the day one calendar month after the
        /// invoice date, unless the reminder flag is already stored.
        /// </summary>
        private void SendInvoiceReminders()
        {
            if (_settings.SendInvoicePastDueReminders)
            {
                try
                {
                    var p = new GetProjectParams();
                    p.ProjState = ProjectState.Invoiced;
                    var projects = DALOps.WSTProjectGetProjects(p);
                    foreach (var project in projects)
                    {
                        try
                        {
                            if (!project.InvoiceReminderSent)
                            {
                                // AddMonths keeps the day of month and clamps it to the month's
                                // length, so an invoice dated January 31 targets the last day of
                                // February, after the invoice's time of day.
                                if (DateTime.UtcNow > project.InvoiceDate.AddMonths(1) && DateTime.UtcNow.DayOfYear ==
                                    project.InvoiceDate.AddMonths(1).DayOfYear)
                                {
                                    var client = DALOps.ClientUserGetForUserName(project.ClientUserUsername, false);
                                    // The flag is saved only when the client user exists, so a
                                    // project without one is not marked and is checked again by
                                    // later runs, though the one-day window limits when it can
                                    // send.
                                    if (client != null)
                                    {
                                        var wstProject = DALOps.WSTProjectGetForID(project.ProjectID, false, false);
                                        wstProject.InvoiceReminderSent = true;
                                        DALOps.WSTProjectUpdate(wstProject, false);
                                        var emailParams = new EmailParameters();
                                        emailParams.Body =
                                            "Dear " + WebUtility.HtmlEncode(client.FirstName) + ",<br/><br/>" +
                                            "This is an automated reminder that payment for translation project " + WebUtility.HtmlEncode(project.ProjectName) + " is still outstanding.<br /> Invoice Number: <b>" + WebUtility.HtmlEncode(project.InvoiceNumber) + "</b><br /><br /> If you have already sent a payment, then please disregard this email.";
                                        // With a default PM the client is told whom to contact and
                                        // that PM is blind-copied; without one a generic contact
                                        // line is used.
                                        var wstUser = DALOps.WSTUserGetForUserName(project.GetDefaultPMUsername(), false);
                                        if (wstUser != null)
                                        {
                                            emailParams.Body += "<br /><br />If you have any questions, please contact " + WebUtility.HtmlEncode(wstUser.FullName) + " (" + WebUtility.HtmlEncode(wstUser.Email) + ").";
                                            emailParams.BCCList.Add(wstUser.Email);
                                        }
                                        else
                                        {
                                            emailParams.Body += "<br/><br/>If you have any questions, please contact your project manager.";
                                        }
                                        // Uses the project's client ID to pick a client-specific
                                        // reminder template, falling back to the default through
                                        // GetEmailBody.
                                        emailParams.Body = GetEmailBody(emailParams.Body, TemplateType.Reminder_client, project.ClientID);
                                        emailParams.Subject = "Translation Invoice Reminder";
                                        emailParams.ToList.Add(client.Email);
                                        _processor.SendEmails(emailParams);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Per-project catch, so one invoice failure is logged and the loop
                            // moves on to the next project.
                            _systemDal.SaveErrorLog("Error in send invoice reminders inner: " + ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches a failure of the invoiced-project fetch, which ends the invoice pass
                    // for this run.
                    _systemDal.SaveErrorLog("Error in send invoice reminders: " + ex.ToString());
                }
            }
        }
        #endregion

        /// <summary>
        /// Wraps body HTML in a stored template. It looks up the template for the given client,
        /// substitutes the body into it, and falls back first to the default template (-1) and then
        /// to the raw body.
        /// </summary>
        private string GetEmailBody(string bodyText, TemplateType template, int clientID)
        {
            try
            {
                var emailTemplate = DALOps.TemplatesGetTemplate(template, clientID);
                // A template record with no content counts as no template.
                if (emailTemplate.Template != null)
                {
                    // The template is stored as bytes and converted to text before substitution.
                    var s = Utilities.GetStringFromByteArray(emailTemplate.Template);
                    // Every occurrence of the [BODY TEXT] marker is replaced; a template without
                    // the marker is returned unchanged and the body text is dropped.
                    return s.Replace("[BODY TEXT]", bodyText);
                }
                else
                {
                    // A client-specific miss retries once with -1; because -1 fails this test, the
                    // recursion is at most two levels deep.
                    if (clientID > -1)
                    {
                        return GetEmailBody(bodyText, template, -1);
                    }
                    else
                    {
                        return bodyText;
                    }
                }
            }
            catch (Exception)
            {
                // Any error in the lookup or conversion, including a null template record, returns
                // the unwrapped body so the reminder can still be sent.
                return bodyText;
            }
        }

    }
}
