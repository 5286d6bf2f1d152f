/*
 * Sends email over SMTP with System.Net.Mail and builds calendar invite files. A caller fills an
 * EmailParameters with recipients, body, attachments and server settings, then calls
 * EasyMail.Send. Send turns these into a MailMessage, records skipped addresses and failures in
 * the ErrorLog string, and maps the outcome to a SendResult code. EmailParameters can be rebuilt
 * from a database row that holds serialized content, but the server and sender fields are not part
 * of that content and stay at their defaults until set again. CreateICSInvite fills an embedded
 * text template and does not depend on sending.
 */
using System;
using System.Net.Mail;
using System.Collections.Generic;
using System.Net;
using System.ComponentModel;
using System.Data.SqlClient;

namespace WelneDex
{
    public class EasyMail : Component
    {
        public bool TryAgianOnFailure { get; set; }
        public EmailParameters Parameters { get; set; } = new EmailParameters();
        /// <summary>
        /// Send only appends to this text and never clears it, so entries from earlier sends on the
        /// same instance remain until the caller resets it.
        /// </summary>
        public string ErrorLog { get; set; } = "";
        public int TryAgainDelayTime { get; set; } = 30;

        /// <summary>
        /// The mixed-case names are aliases that share values with the upper-case ones, so Sent
        /// equals SUCCESS. Send returns only SUCCESS, PARAMETER_ERROR, SERVER_ERROR and
        /// UNKNOWN_FAILED.
        /// </summary>
        public enum SendResult
        {
            SUCCESS = 1,
            PARAMETER_ERROR = 2,
            SERVER_ERROR = 3,
            ATTACHMENT_ERROR = 4,
            UNKNOWN_FAILED = 15,
            Sent = SUCCESS,
            UnableToSend = SERVER_ERROR,
            AttachmentsNotFound = ATTACHMENT_ERROR,
            AttachmentSizeExceeded = 5,
            SuccessButNoConfirmation = 6
        }

        public EasyMail(EmailParameters parameters)
        {
            Parameters = parameters;
        }

        /// <summary>
        /// Designer-style constructor that registers the component with the given container;
        /// Parameters keeps its default empty instance.
        /// </summary>
        public EasyMail(IContainer container)
        {
            container.Add(this);
        }

        public EasyMail()
        {
        }

        /// <summary>
        /// Builds and sends one message from Parameters and reports the outcome as a SendResult.
        /// Problems with single addresses or attachments are logged and skipped rather than
        /// stopping the send. Only a message left with no recipients, or a failure thrown while
        /// building or sending it, ends with a non-success result.
        /// </summary>
        public SendResult Send()
        {
            try
            {
                using (MailMessage mailMsg = new MailMessage())
                {
                    // With no ReplyToName, the sender's display name is the trimmed address
                    // itself; otherwise ReplyToName becomes the display name on From.
                    if (string.IsNullOrWhiteSpace(Parameters.ReplyToName))
                        mailMsg.From = new MailAddress(Parameters.FromEmail.Trim(), Parameters.FromEmail.Trim());
                    else
                        mailMsg.From = new MailAddress(Parameters.FromEmail.Trim(), Parameters.ReplyToName);

                    if (!string.IsNullOrWhiteSpace(Parameters.ReplyToEmail))
                    {
                        // Only the presence of "@" is checked here. An address that contains "@"
                        // but cannot be parsed makes Add throw, and the outer catch then returns
                        // UNKNOWN_FAILED.
                        if (Parameters.ReplyToEmail.Contains("@"))
                            mailMsg.ReplyToList.Add(Parameters.ReplyToEmail.Trim());
                        else
                            ErrorLog += "ReplyToEmail is invalid: " + Parameters.ReplyToEmail + "; ";
                    }

                    // A blank or "@"-less entry is logged and skipped, and sending goes on with
                    // the remaining addresses.
                    foreach(string to in Parameters.ToList)
                    {
                        if (!string.IsNullOrWhiteSpace(to) && to.Contains("@"))
                            mailMsg.To.Add(to.Trim());
                        else
                            ErrorLog += "To email is invalid: " + to + "; ";
                    }

                    foreach (string cc in Parameters.CCList)
                    {
                        if (!string.IsNullOrWhiteSpace(cc) && cc.Contains("@"))
                            mailMsg.CC.Add(cc.Trim());
                        else
                            ErrorLog += "CC email is invalid: " + cc + "; ";
                    }

                    foreach(string bcc in Parameters.BCCList)
                    {
                        if (!string.IsNullOrWhiteSpace(bcc) && bcc.Contains("@"))
                            mailMsg.Bcc.Add(bcc.Trim());
                        else
                            ErrorLog += "BCC email is invalid: " + bcc + "; ";
                    }

                    // For example, To = ["bob"] with empty CC and BCC lists logs "bob" as invalid
                    // and returns PARAMETER_ERROR before any server is contacted.
                    if (mailMsg.To.Count == 0 && mailMsg.CC.Count == 0 && mailMsg.Bcc.Count == 0)
                    {
                        ErrorLog += "No valid recipients; ";
                        return SendResult.PARAMETER_ERROR;
                    }

                    mailMsg.Subject = Parameters.Subject;
                    mailMsg.Body = Parameters.Body;
                    mailMsg.IsBodyHtml = Parameters.IsHTML;

                    if (Parameters.IsPriority)
                        mailMsg.Priority = System.Net.Mail.MailPriority.High;

                    SmtpClient smtp = new SmtpClient(Parameters.SMTPServer, Parameters.SMTPPort);
                    smtp.Credentials = new NetworkCredential(Parameters.SMTPUsername, Parameters.SMTPPassword);
                    smtp.EnableSsl = Parameters.SMTPSSL;

                    // Attachments whose data is null are skipped without a log entry. If one
                    // attachment fails to build, the error is logged and the rest are still added.
                    foreach (EmailAttachment attachment in Parameters.Attachments)
                    {
                        if (attachment.data != null)
                        {
                            try
                            {
                                System.IO.Stream stream = new System.IO.MemoryStream(attachment.data);
                                mailMsg.Attachments.Add(new Attachment(stream, Utilities.CleanFilenameForDownload(attachment.filename), attachment.AttachmentType));
                            }
                            catch (Exception ex) { ErrorLog += ex.Message + "; "; }
                        }
                    }

                    try
                    {
                        smtp.Send(mailMsg);
                        return SendResult.SUCCESS;
                    }
                    catch (SmtpFailedRecipientsException ex)
                    {
                        ErrorLog += ex.Message;
                        return SendResult.PARAMETER_ERROR;
                    }
                    catch (SmtpFailedRecipientException ex)
                    {
                        ErrorLog += ex.Message;
                        return SendResult.PARAMETER_ERROR;
                    }
                    catch (Exception ex)
                    {
                        // Connection failures are recognised by text in the inner exception, so
                        // this mapping depends on the wording of those messages.
                        if (ex.InnerException != null && ex.InnerException.ToString().Contains("remote name could not be resolved"))
                        {
                            ErrorLog += ex.InnerException.ToString();
                            return SendResult.SERVER_ERROR;
                        }
                        else if (ex.InnerException != null && ex.InnerException.ToString().Contains("Unable to connect to the remote server"))
                        {
                            ErrorLog += ex.InnerException.ToString();
                            return SendResult.SERVER_ERROR;
                        }
                        else if (ex.Message.Contains("Exceeded storage allocation") && mailMsg.Attachments.Count > 0)
                        {
                            ErrorLog += ex.Message + "; ";
                            mailMsg.Attachments.Clear();
                            Parameters.Attachments.Clear();
                            // Retries the whole send with every attachment dropped, both from this
                            // message and from Parameters, so the caller's attachment list is
                            // emptied by this path. ErrorLog keeps the earlier entries and invalid
                            // recipients are logged a second time. A message with no attachments
                            // is not retried.
                            return Send();
                        }

                        ErrorLog += ex.Message + "; ";
                        return SendResult.UNKNOWN_FAILED;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog += ex.ToString();
                return SendResult.UNKNOWN_FAILED;
            }
        }

        /// <summary>
        /// Appends to ToList rather than replacing it, so earlier recipients stay.
        /// </summary>
        public void SetToFromSingle(string toItem)
        {
            Parameters.ToList.Add(toItem);
        }

        /// <summary>
        /// Parses the address with MailAddress, which checks more strictly than the "@" test Send
        /// applies to recipients.
        /// </summary>
        public static bool EmailValid(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            try
            {
                var addr = new MailAddress(email.Trim()).Address;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills the embedded ICSTemplate.txt placeholders with time zone data, times and escaped
        /// texts, then returns the result as bytes. DATESTAMP is the moment of the call, not the
        /// meeting time.
        /// </summary>
        public static byte[] CreateICSInvite(TimeZoneInfo orgTimeZone, DateTime startDateTime, DateTime endDateTime, string location, string subject, string message)
        {
            string ics = TextUtilities.GetEmbeddedText("ICSTemplate.txt");

            ics = ics.Replace("[TIMEZONEID]", orgTimeZone.Id);
            // The daylight offset is the larger of the zone's offsets in January and July of the
            // meeting year, whatever the season now. Offsets are written in hhmm form, e.g. +5:30
            // becomes 0530. Negative offsets format with a leading minus, e.g. -0500.
            TimeSpan daylightOffset = TimeSpan.FromTicks(Math.Max(orgTimeZone.GetUtcOffset(new DateTime(startDateTime.Year, 1, 1)).Ticks, orgTimeZone.GetUtcOffset(new DateTime(startDateTime.Year, 7, 1)).Ticks));
            string HourMinutes(TimeSpan offset) => (offset.Hours * 100 + offset.Minutes).ToString("D4");
            ics = ics.Replace("[DAYLIGHTUTCOFFSET]", HourMinutes(daylightOffset));
            ics = ics.Replace("[BASEUTCOFFSET]", HourMinutes(orgTimeZone.BaseUtcOffset));
            ics = ics.Replace("[DATESTAMP]", TimeUtilities.GetUTCFormatShort(DateTime.UtcNow));
            // Dropping the trailing Z removes the UTC marker from the start and end values.
            ics = ics.Replace("[STARTTIME]", TimeUtilities.GetUTCFormatShort(startDateTime).Replace("Z", ""));
            ics = ics.Replace("[ENDTIME]", TimeUtilities.GetUTCFormatShort(endDateTime).Replace("Z", ""));
            // Backslashes, semicolons, commas and line breaks are escaped (a line break as literal
            // \n), so each text stays on one content line of the calendar file.
            string Escape(string text) => text.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\n").Replace("\n", "\\n");
            ics = ics.Replace("[MESSAGE]", Escape(message));
            ics = ics.Replace("[SUBJECT]", Escape(subject));
            ics = ics.Replace("[LOCATION]", Escape(location));

            return Utilities.GetByteArrayFromString(ics);
        }
    }
    
    [Serializable] 
    public class EmailParameters
    {
        /// <summary>
        /// Server, credential and sender fields carry XmlIgnore, so they are left out of the XML
        /// form of these parameters.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string SMTPServer { get; set; } = "";
        [System.Xml.Serialization.XmlIgnore]
        public int SMTPPort { get; set; } = 25;
        [System.Xml.Serialization.XmlIgnore]
        public string SMTPUsername { get; set; } = "";
        [System.Xml.Serialization.XmlIgnore]
        public string SMTPPassword { get; set; } = "";
        [System.Xml.Serialization.XmlIgnore]
        public bool SMTPSSL { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public string FromEmail { get; set; } = "";
        public List<string> ToList { get; set; } = new List<string>();
        public List<string> CCList { get; set; } = new List<string>();
        public List<string> BCCList { get; set; } = new List<string>();
        public string ReplyToEmail { get; set; } = "";
        public string ReplyToName { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
        [System.Xml.Serialization.XmlIgnore]
        public bool IsHTML
        {
            get
            {
                // Any angle bracket counts, so a plain-text body such as "a < b" is also sent as
                // HTML.
                return Body.Contains("<") || Body.Contains(">");
            }
        }
        public int ID { get; set; }
        public bool IsPriority { get; set; }
        public DateTime SubmitDate { get; set; }

        public EmailParameters()
        {

        }
        
        public void AddAttachment(byte[] data, string filename)
        {
            Attachments.Add(new EmailAttachment(data, filename));
        }

        /// <summary>
        /// Rebuilds parameters from the EmailContent column. If deserialization throws, the error
        /// is swallowed and a fresh default instance is used instead. The ID and SubmitDate columns
        /// then overwrite the deserialized values.
        /// </summary>
        public static EmailParameters ReadEmailParameters(SqlDataReader reader)
        {
            EmailParameters parameters = new EmailParameters();
            try
            {
                parameters = Utilities.Deserialize<EmailParameters>(reader["EmailContent"].ToString());
            }
            catch { }
            // int.Parse throws if the ID column does not hold an integer, and that exception
            // reaches the caller.
            parameters.ID = int.Parse(reader["ID"].ToString());
            if (parameters != null && reader["SubmitDate"] != DBNull.Value)
            {
                DateTime submit = (DateTime)reader["SubmitDate"];
                // SpecifyKind only relabels the stored value as UTC; it does not convert the time.
                // A DBNull column leaves SubmitDate at its default.
                parameters.SubmitDate = DateTime.SpecifyKind(submit, DateTimeKind.Utc);
            }

            return parameters;
        }
    }

    [Serializable]
    public class EmailAttachment
    {
        public byte[] data;
        public string filename;
        /// <summary>
        /// Falls back to application/octet-stream whenever the MIME lookup throws.
        /// </summary>
        public string AttachmentType
        {
            get
            {
                try
                {
                    return Utilities.GetMimeType(filename);
                }
                catch { return "application/octet-stream"; }
            }
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild attachments.
        /// </summary>
        public EmailAttachment()
        {
        }

        public EmailAttachment(byte[] inData, string inFilename)
        {
            data = inData;
            filename = inFilename;
        }
    }
}
