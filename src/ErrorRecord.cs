/*
 * Holds one log entry and turns it into a single semicolon-separated line, which is the form
 * written to the log file.
 */
namespace PDFCompressorCSCL
{
    using System;
    using System.Dynamic;

    internal class ErrorRecord
    {
        internal int TypeMessage { get; set; }
        internal string DateTime { get; set; }
        internal string ErrorKeyword { get; set; }
        internal string ShortText { get; set; }
        internal string InFilePath { get; set; }
        internal int Id { get; set; }
        internal string Profile { get; set; }
        internal string ErrorMessage { get; set; }
        internal string Action { get; set; }
        internal string EndFolderPath { get; set; }

        internal string FullDescription
        {
            get
            {
                // The "#Id" slot is filled only when Id is positive and is otherwise left empty,
                // so an entry with Id 0 starts "[time];;ERROR;". TypeMessage is not part of the
                // line.
                return "[" + DateTime + "];" + (Id > 0 ? ("#" + Id) : "") + ";" + ErrorKeyword + ";" + ShortText + ";" + ErrorMessage + ";" + Action + ";" + InFilePath + ";" + EndFolderPath + ";" + Profile + ";";
            }
        }
    }
}
