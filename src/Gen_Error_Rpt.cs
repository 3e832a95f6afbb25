/*
 * Appends timestamped error lines to log.txt in the application's base directory. One overload
 * takes a method name and an exception, and the other takes a message string. A null part is
 * skipped, so a line with at least the timestamp is still written.
 */
using System;

public class Gen_Error_Rpt
    {
    public Gen_Error_Rpt()
    {
    }

    /// <summary>
    /// Append an entry to the log file
    /// </summary>         
    public static void Write_Error(string sMethod_Name, Exception e)
    {   // erorr reporting component
        string path = AppDomain.CurrentDomain.BaseDirectory + "log.txt";
        using (System.IO.StreamWriter diagFile = System.IO.File.AppendText(path))
        {
            // The date and time use the current culture's short date and long time formats, so the
            // same entry looks different on machines with different cultures.
            diagFile.Write("{0}-{1}->", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
            if (sMethod_Name != null)
                diagFile.Write(sMethod_Name + "-");
            // Only the exception's Message is written; the stack trace and inner exceptions are
            // left out.
            if (e != null)
                diagFile.Write(e.Message);
            diagFile.WriteLine();
            diagFile.Flush();
            diagFile.Close();
        }
    }

    public static void Write_Error(string error)
    {
        // erorr reporting component
        string path = AppDomain.CurrentDomain.BaseDirectory + "log.txt";
        using (System.IO.StreamWriter diagFile = System.IO.File.AppendText(path))
        {
            diagFile.Write("{0}-{1}->", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
            if (error != null)
                diagFile.Write(error);
            diagFile.WriteLine();
            diagFile.Flush();
            diagFile.Close();
        }
    }
}
