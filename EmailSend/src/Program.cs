/*
 * Sends one email over SMTP, described by text files that share a path prefix taken from the
 * single command-line argument. Main reads ten settings lines from the request file, the message
 * text from the body file and, if flagged, an attachment, then sends. A failure or a missing
 * request file beeps and writes a message to the error file instead.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Net.Mail;

namespace EmailSend
{
    static class Program
    {
        [STAThread]
        static void Main(String[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // With no argument, or more than one, the prefix stays empty, so the bare file names
            // are looked up in the current directory.
            string file_name = "";

            if (args.Length == 1)
            {
                file_name = args[0];
            }

            // The prefix is joined to each name directly, so "C:\My*Mail\" gives "C:\My Mail\Email
            // Request.txt", while "job1" gives "job1Email Request.txt".
            file_name = file_name.Replace("*", " ");
            string file_email_request = file_name + "Email Request.txt";
            string file_body = file_name + "body.txt";
            string file_error = file_name + "Error.txt";
            string file_attachment = file_name + "Attachment.txt";

            if (File.Exists(file_email_request))
            {
                try
                {
                    // The request file must hold ten lines in the order read below; ReadLine
                    // returns null past the end, so any missing trailing settings are null.
                    TextReader text_file = new StreamReader(file_email_request);

                    string param_host = text_file.ReadLine(); //smtp host                               
                    string param_from = text_file.ReadLine(); //sender address
                    string param_to = text_file.ReadLine(); //recipient address
                    string param_sub = text_file.ReadLine(); //subject
                    string param_isbody = text_file.ReadLine(); //True or False
                    string param_isattach = text_file.ReadLine(); //true or False
                    string param_port = text_file.ReadLine(); //25
                    string param_username = text_file.ReadLine(); //user name
                    string param_password = text_file.ReadLine(); //password
                    string param_isssl = text_file.ReadLine(); //true or false

                    text_file.Close();
                    // Converted once the reader is closed; a non-numeric port line throws here and
                    // lands in the error file.
                    int port = Convert.ToInt32(param_port);
                    MailMessage mailmsg = new MailMessage();
                    SmtpClient smtpclient = new SmtpClient(param_host);
                    mailmsg.From = new MailAddress(param_from);
                    mailmsg.To.Add(param_to);
                    mailmsg.Subject = param_sub;

                    // The match is exact and case-sensitive, so "true" or a null line turns HTML
                    // off; the attachment and SSL flags follow the same rule.
                    if (param_isbody == "True")
                    {
                        mailmsg.IsBodyHtml = true;
                    }
                    else
                    {
                        mailmsg.IsBodyHtml = false;
                    }

                    // The body file is required; if it is missing, the exception reaches the catch
                    // below and nothing is sent.
                    TextReader email_body = new StreamReader(file_body);
                    string body = email_body.ReadToEnd();
                    email_body.Close();

                    mailmsg.Body = body;

                    if (param_isattach == "True")
                    {
                        Attachment attach = new Attachment(file_attachment);
                        mailmsg.Attachments.Add(attach);
                    }

                    smtpclient.Port = port;
                    smtpclient.Credentials = new System.Net.NetworkCredential(param_username, param_password);

                    if (param_isssl == "True")
                    {
                        smtpclient.EnableSsl = true;
                    }
                    else
                    {
                        smtpclient.EnableSsl = false;
                    }

                    // Send blocks until the server accepts the message or an exception is thrown.
                    smtpclient.Send(mailmsg);                 
                }
                catch (Exception e)
                {                 
                    Console.Beep(2000, 200);
                    // StreamWriter replaces any earlier error file, and the exception text
                    // includes its type, message and stack trace.
                    TextWriter error_writer = new StreamWriter(file_error);
                    error_writer.Write(e.ToString());
                    error_writer.Close();
                }
            }
            else
            {
                // Only this branch writes the fixed text, so a caller can tell a missing request
                // file from a send failure.
                Console.Beep(2000, 200);
                TextWriter error_writer = new StreamWriter(file_error);
                error_writer.Write("File Not Found");
                error_writer.Close();
            }

        }
    }
}
