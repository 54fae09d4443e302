/*
 * Appends log entries to a per-index file named <index>.LOG in the \Worker folder. Each entry is
 * the source label and the message, each on a timestamped line, followed by a blank line. Nothing
 * is written when the folder does not exist, and every file error is silently ignored, so logging
 * never stops the caller.
 */
using System;
using System.IO;


namespace CFDStamp.Implement
{
    public class WorkerLog
    {
        public static void WorkerLogger(string msg, string index, string src = "")
        {
            // The leading backslash roots this folder at the current drive, not the working
            // directory.
            if (Directory.Exists(@"\Worker\"))
            {
                try
                {
                  
                    // A missing log file is created empty first. If creation fails, the append
                    // below is still attempted.
                    if (!File.Exists(Path.Combine(@"\Worker\", index + ".LOG")))
                    {
                        try
                        {
                            File.Create(Path.Combine(@"\Worker\", index + ".LOG")).Close();
                        }
                        catch
                        {
                        }
                    }

                    StreamWriter log = File.AppendText(Path.Combine(@"\Worker\", index + ".LOG"));
                    string line;
                    line = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + ": " + src;
                    log.WriteLine(line);

                    line = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff") + ": " + msg;
                    log.WriteLine(line);
                    log.WriteLine("");

                    // The writer is closed after each call, so no file handle is kept between log
                    // entries.
                    log.Close();
                }
                catch
                {
                }
            }
        }





    }//Fin clase
}
