/*
 * Routes each message by its first character: I, E and W become trace events of that type carrying
 * the rest of the text, and other messages are written as plain lines.
 */
using System.Diagnostics;

namespace BridaLia
{
    public class GateWayTraceListener : TextWriterTraceListener
    {
        /// <summary>
        /// Counts every outer Write call, including debug and unknown ones, and serves as the event
        /// id; if the third message is "Ebad", it becomes Error event 3 with text "bad".
        /// </summary>
        int id;
        // Set while TraceEvent writes, which sends its header back through Write.
        bool tracing;

        public sealed override void Write(string message)
        {
            if (tracing)
            {
                base.Write(message);
                return;
            }
            // The message must be non-empty, since its first character is read as the priority.
            char priority = message[0];
            id++;
            // source traceeventtype id + ...
            string priority_description = "";
            tracing = true;
            switch(priority)
            {
                case 'I':
                    priority_description = "Information";
                    this.TraceEvent(new TraceEventCache(), "", System.Diagnostics.TraceEventType.Information, id, message.Substring(1));
                    break;
                case 'E':
                    priority_description = "Error";
                    this.TraceEvent(new TraceEventCache(), "", System.Diagnostics.TraceEventType.Error, id, message.Substring(1));
                    break;
                case 'W':
                    priority_description = "Warning";
                    this.TraceEvent(new TraceEventCache(), "", System.Diagnostics.TraceEventType.Warning, id, message.Substring(1));
                    break;
                case 'D':
                    priority_description = "Debug";
                    break;
                default:
                    priority_description = "Unkown";
                    break;
            }
            tracing = false;
            // An information, error or warning message has been written whole by its event.
            if (priority == 'I' || priority == 'E' || priority == 'W')
                return;
            // Debug and unknown messages are written without their priority character, then again
            // with the priority description as category, then whole.
            this.WriteLine(message.Substring(1));
            this.WriteLine(message.Substring(1), priority_description);
            base.Write(message);

        }
    }
}
