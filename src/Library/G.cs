/*
 * Holds a program's name and working folder, turns name=value command-line arguments into a
 * dictionary checked against a four-column parameter table, prints that table as help, and appends
 * to a log file in the working folder. The constructor fixes the log path that both WriteLog forms
 * append to, and write_header logs a parsed dictionary through them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Library
{
    public class G
    {
        public string filepath;
        string name;
        string logFile;

        public G(string name, string logFileName, string path)
        {
            this.name = name;
            // The folder is normalised so file names can be joined directly: path "/data" gives
            // filepath "/data/" and logFile "/data/sms-send.txt".
            filepath = withSeparator(path);
            logFile = filepath + logFileName;
        }

        static string withSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }

        public static string getExecutablePath()
        {
            return withSeparator(AppDomain.CurrentDomain.BaseDirectory);
        }

        // A row of parameters is { name, "m" mandatory or "o" optional, default, description }.
        public static Dictionary<string, string> getParameters(string[] args, string[,] parameters)
        {
            var p = new Dictionary<string, string>();
            var names = new List<string>();
            for (int i = 0; i < parameters.GetLength(0); i++)
            {
                names.Add(parameters[i, 0]);
                // Only optional rows are seeded with their default, so a mandatory name is present
                // only if an argument supplied it, which the missing check below relies on.
                if (parameters[i, 1] == "o")
                    p[parameters[i, 0]] = parameters[i, 2];
            }
            var errors = new List<string>();
            foreach (string arg in args)
            {
                // help and /? are accepted without a table row and add no error.
                if (arg == "help" || arg == "/?")
                {
                    p["help"] = "";
                    continue;
                }
                int eq = arg.IndexOf('=');
                // Splitting at the first '=' keeps later ones in the value: "message=Total=5"
                // gives key message and value "Total=5". An argument with no '=' sets its name to
                // an empty value, which still counts as supplied.
                string key = eq < 0 ? arg : arg.Substring(0, eq);
                // Matching is exact and case-sensitive, and a repeated name keeps its last value.
                if (names.Contains(key))
                    p[key] = eq < 0 ? "" : arg.Substring(eq + 1);
                else
                    errors.Add("unknown parameter " + key);
            }
            for (int i = 0; i < parameters.GetLength(0); i++)
                if (parameters[i, 1] == "m" && !p.ContainsKey(parameters[i, 0]))
                    errors.Add("missing mandatory parameter " + parameters[i, 0]);
            // Problems are not thrown but joined into one "error" entry, so callers must check for
            // that key.
            if (errors.Count > 0)
                p["error"] = string.Join("; ", errors);
            return p;
        }

        public void help(string[,] parameters)
        {
            Console.WriteLine(name + " parameters (name=value):");
            for (int i = 0; i < parameters.GetLength(0); i++)
                Console.WriteLine("  {0,-12} {1,-9} default: {2,-12} {3}", parameters[i, 0],
                    parameters[i, 1] == "m" ? "mandatory" : "optional", parameters[i, 2], parameters[i, 3]);
        }

        public void WriteLog(string text)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss  ") + text;
            File.AppendAllText(logFile, line + Environment.NewLine);
            Console.WriteLine(line);
        }

        public void WriteLog(string text, int indent, int lines, bool console)
        {
            // This form adds no timestamp, and with lines = 0 nothing ends the line, so the next
            // write continues it.
            string line = new string(' ', indent) + text;
            for (int i = 0; i < lines; i++)
                line += Environment.NewLine;
            File.AppendAllText(logFile, line);
            if (console)
                Console.Write(line);
        }

        // Logs the start of a run; the password shown is the one given here, never p["password"].
        public void write_header(string password, Dictionary<string, string> p)
        {
            WriteLog(name + " started");
            foreach (var kv in p)
                WriteLog(kv.Key + "=" + (kv.Key == "password" ? password : kv.Value), 4, 1, false);
        }
    }
}
