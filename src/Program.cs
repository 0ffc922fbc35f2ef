/*
 * Sends SMS messages through an HTTP gateway, using either command-line parameters or a command
 * file that holds several records, and writes each outcome to a fixed-width result file. Main
 * gathers values into the shared dictionary p, once or per "|ref" record, and calls doSend for
 * each message. doSend posts JSON to a primary endpoint and, if the reply status isn't "0",
 * retries with a GET to a notification endpoint. Every outcome goes through WriteResult, which
 * ends the process for any code other than 1, so a failure stops the whole run. WriteResult reads
 * g, p and reference, so all three must be set before it is called.
 */
using Library;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace valbevo
{
    class Program
    {
        /// <summary>
        /// Created in Main before any WriteResult call, because WriteResult logs through it and
        /// builds its output path from g.filepath.
        /// </summary>
        static G g;

        /// <summary>
        /// JSON body for the primary gateway; Newtonsoft serialises these property names as
        /// written, so renaming one changes the field the gateway receives.
        /// </summary>
        public class Root
        {
            public string action { get; set; }
            public string fromPhone { get; set; }
            public string email { get; set; }
            public string name { get; set; }
            public string toPhone { get; set; }
            public string reference { get; set; }
            public string site { get; set; }
            public string text { get; set; }

            public string date { get; set; }
        }
        /// <summary>
        /// Gateway reply; only a status of exactly "0" counts as success, so a missing or null
        /// status sends the message to the backup path.
        /// </summary>
        public class Reply
        {
            public string status { get; set; }
            public string message { get; set; }
            public string failure { get; set; }

            public string id { get; set; }
        }

        /// <summary>
        /// Each row holds a name, an "m" or "o" flag, a default and a help text, and the table is
        /// passed to G.getParameters and g.help. The "***" defaults are sentinels: a command value
        /// of "***" means no command file, and a password of "***" is replaced in doSend.
        /// </summary>
        static string[,] parameters = {
            { "id","m","","username" },
            { "password","o","***","password" },
            { "path","o",G.getExecutablePath(),"valrovan path" },
            { "to","o","","number to send to" },
            { "from","o","valrovan","number to send from (ignored for exetel)" },
            { "message","o","","message to send" },
            { "returnemail","o","office@portal.example","return email address" },
            { "returnphone","o","0000","return phone number" },
           
            { "name","o","", "reference" },
            { "ref","o", "0","reference no." },
            { "site","o","","Site ID" },
            { "type","o","","service type" },
            { "command","o","***","command file path contents eg- ref=192|to=0400000000|message=Confirming your booking ...|" }
        };

        /// <summary>
        /// Starts as "0", so the help and error results are written under reference 0. WriteResult
        /// int.Parses it, so it must hold an integer.
        /// </summary>
        static string reference;
        /// <summary>
        /// Command-file records overwrite entries here, and doSend and WriteResult read
        /// returnphone, returnemail, to and message from it, so each later record inherits any
        /// field it leaves out.
        /// </summary>
        static Dictionary<string, string> p;
        static int Main(string[] args)
        {
            string to = "";
            string message = "";
            string username = "";
            string password = "";
            string type = "";
            string commandFile = "";
            reference = "0";
            string from = "";

            p = G.getParameters(args, parameters);
            string site = "";
            string name = "";

            g = new G("sms-send", "sms-send.txt", p["path"]);
            // WriteResult exits the process for any code but 1, so with code 0 the return below is
            // never reached.
            if (p.ContainsKey("help"))
            {
                g.help(parameters);
                WriteResult(0, "success");
                return 0;
            }
            if (p.ContainsKey("error"))
            {
                g.WriteLog("Error: " + p["error"]);
                g.help(parameters);
                // Exits with code 500 inside WriteResult.
                WriteResult(500, p["error"]);
                return 0;
            }
            g.write_header(password, p);
            message = p["message"];
            username = p["id"];
            password = p["password"];
            type = p["type"];
            from = p["from"];
            reference = p["ref"];
            name = p["name"];
            site = p["site"];
            to = p["to"].Trim();
            
           
            commandFile = p["command"];
            // A command file holds "|ref..." record lines. Any line without that prefix is
            // appended to the current message after a newline, with its '|' characters removed.
            if (commandFile != "***")
            {
                if (!File.Exists(commandFile))
                {
                    WriteResult(501, "File " + commandFile + " does not exist");
                    return 0;
                }
                StreamReader reader = new StreamReader(File.Open(commandFile, FileMode.Open));
                
                // From here commandFile only marks that a parsed record is waiting to be sent.
                commandFile = "";
                // A record is sent only when the next "|ref" line arrives, or after the loop ends,
                // so its continuation lines are collected first.
                while (!reader.EndOfStream)
                {
                    string inputline = reader.ReadLine();
                    
                    if (!inputline.StartsWith("|ref"))
                        message = message + "\n" + inputline.Replace("|", "");
                    else
                    {
                        //send the last one.
                        if (commandFile != "")
                        {
                            doSend(type, username, password, to, from, message, name, site, reference);
                            commandFile = "";
                        }
                        // Example: "|ref=192|to=0400 000 000|message=Hi|" yields "ref=192",
                        // "to=0400 000 000", "message=Hi" and an empty field. The empty field has
                        // no '=' and is skipped.
                        string[] fields = inputline.Substring(1).Split('|');
                        for (int j = 0; j < fields.Length; j++)
                        {
                            // All that follows the first '=' is the value.
                            string[] pair = fields[j].Split(new[] { '=' }, 2);
                            if (pair.Length > 1)
                                p[pair[0]] = pair[1];
                        }
                        message = p["message"];
                        username = p["id"];
                        password = p["password"];
                        type = p["type"];
                        from = p["from"];
                        reference = p["ref"];
                        
                        site = p["site"];
                        to = p["to"].Trim();
                        // Always non-empty once a record is read, since "command" defaults to
                        // "***", so the next "|ref" line or the end of the file sends this record.
                        commandFile = p["command"];
                        name = p["name"];

                    }

                }
                //do the send!!!!
                doSend(type, username, password, to, from, message, name, site, reference);
                reader.Close();

            }
            else
            {
                doSend(type, username, password, to, from, message, name, site, reference);
            }
            // Reached only if every send succeeded, because any failure result has already exited
            // the process.
            g.WriteLog("", 0, 3, false);
            return 1; 
        }

        public static void doSend(string type, string username, string password, string mobile, string from, string message, string name,  string site, string reference)
        {

            Reply r = new Reply();

            try
            {
                // Example: "(04) 0000-0000" becomes "0400000000". Other characters, such as '+',
                // are kept.
                mobile = mobile.Replace(" ", "");
                mobile = mobile.Replace("(", "");
                mobile = mobile.Replace(")", "");
                mobile = mobile.Replace("-", "");


                if (password == "***")
                    password = "SMS_GATEWAY_PASSWORD";


                var client = new RestClient();


                var request = new RestRequest("http://portal.example/admin/sms-send-dev.php?", Method.POST);
                request.AddHeader("Content-Type", "application/json");

                Root jsonRequest = new Root
                {
                    action = "send",
                    fromPhone = p["returnphone"],
                    email = p["returnemail"],
                    name = name,
                    toPhone = mobile,
                    reference = reference,
                    site = site,
                    text = message,
                    date = DateTime.Now.ToString("s")
                };
                request.AddJsonBody(jsonRequest);

                var response = client.Execute(request);

                g.WriteLog(response.Content);

                // An empty reply, as when the gateway can't be reached, counts as a failed one.
                r = JsonConvert.DeserializeObject<Reply>(response.Content) ?? new Reply();
            }

            catch (Exception e)
            {
                // Any exception, including a reply that isn't valid JSON, is turned into status
                // "1" so the backup path runs.
                r = new Reply();
                r.status = "1";
                r.message = e.Message;
                r.failure = "1.0"; r.id = "0";
            }
            if (r.status == "0")
            {
                WriteResult(1, "Success {" + r.id + "}");
            }
            else
            {
                g.WriteLog("failed trying backup");
                var client = new RestClient();


                // Every value is URL-encoded so spaces, '&' or newlines in the text can't break
                // the query string. The date carries only the day.
                var request = new RestRequest("http://portal.example/admin/notification.php?context=smsserver&message=sms:" + HttpUtility.UrlEncode(mobile) + "&text=" +HttpUtility.UrlEncode(message) + "&id=0&date=" + DateTime.Now.ToString("yyyy-MM-dd")+ "&email="+ HttpUtility.UrlEncode( p["returnemail"]) + "&phone=" + HttpUtility.UrlEncode(p["returnphone"])+"&name="+HttpUtility.UrlEncode(name)+"&ref="+HttpUtility.UrlEncode(reference)+"&site="+HttpUtility.UrlEncode(site), Method.GET);
                var response = client.Execute(request);
                Console.WriteLine(response.Content);
                // An empty or unreadable reply is a refusal, with the error that explains it.
                try
                {
                    r = JsonConvert.DeserializeObject<Reply>(response.Content) ?? new Reply { message = response.ErrorMessage ?? "empty reply" };
                }
                catch (JsonException e)
                {
                    r = new Reply { message = e.Message };
                }

                if (r.status != "0")
                {
                    // Code 1003 ends the process, so in command-file mode any later records are
                    // not sent.
                    WriteResult(1003, r.message );
                }
                else
                {
                    WriteResult(1, "Success {" + r.id + "}");
                }
            }
        }

        private static void WriteResult(int result, string meaning)
        {
            g.WriteLog(meaning);
            // Throws if reference isn't an integer, for example after a record sets ref to text.
            int refNo = int.Parse(reference);
            // The reference is zero-padded to nine digits: "192" becomes
            // "in-sms-send-000000192.txt". A later result with the same reference overwrites the
            // file.
            TextWriter writer = new StreamWriter(g.filepath + "interface\\in-sms-send-" + refNo.ToString("000000000") + ".txt");
            string line = refNo.ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  ") + DateTime.Now.ToString("HH:mm:ss  ") + "sms-send  result    ";
            // Uses p["to"] and p["message"], which hold the latest record's raw values, not the
            // cleaned number or the message with appended lines. Line breaks become spaces so the
            // item stays on one line.
            string item = "ref=" + refNo.ToString() + "|result=" + result.ToString() + "|meaning=" + meaning + "|to=" + p["to"] + "|message=" + p["message"].Replace('\r', ' ').Replace('\n', ' ') + "|";
            // The spaces in this custom format are literal: a length of 57 gives "057" followed by
            // seven spaces.
            line += item.Length.ToString("000       ");
            line += " ".PadRight(10, ' ');
            line += " ".PadRight(10, ' ');
            line += " ".PadRight(10, ' ');
            line += " ".PadRight(10, ' ');
            // PadRight only adds spaces, so an item longer than 200 characters is written in full
            // and makes the line longer.
            line += item.PadRight(200, ' ');
            writer.WriteLine(line);
            writer.Close();
            if (result != 1)
                Environment.Exit(result);
        }
    }
}
