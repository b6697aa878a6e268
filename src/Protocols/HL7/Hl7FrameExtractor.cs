/*
 * Splits a character stream into HL7 messages framed by a VT start character and an FS end
 * character, and builds such frames for sending. Feed appends each chunk to a buffer that persists
 * between calls, pulls out every complete frame and keeps the unfinished tail. A message split
 * across several reads is therefore returned once its FS arrives. WrapMessage is the static
 * counterpart for writing, and its trailer depends on the framing type.
 */
using System.Text;
using ZalneVo.Core.Models;

namespace ZalneVo.Core.Protocols.HL7
{
    public class Hl7FrameExtractor
    {
        private readonly Hl7FramingType _framingType;
        /// <summary>
        /// After each Feed, this holds only the text that follows the last complete frame.
        /// </summary>
        private readonly StringBuilder _buffer = new();

        public Hl7FrameExtractor(Hl7FramingType framingType)
        {
            _framingType = framingType;
        }

        public List<string> Feed(string data)
        {
            _buffer.Append(data);
            return ExtractMessages();
        }

        private List<string> ExtractMessages()
        {
            var messages = new List<string>();
            var content = _buffer.ToString();

            while (true)
            {
                var startIndex = FindStart(content);
                if (startIndex < 0) break;

                // The FS search starts at the VT, so an FS before the start marker is ignored.
                // With no FS yet, the partial frame stays buffered for the next Feed.
                var endIndex = content.IndexOf(Hl7FramingChars.FS, startIndex);
                if (endIndex < 0) break;

                var msgContent = content.Substring(
                    startIndex + 1,
                    endIndex - startIndex - 1);

                msgContent = msgContent.Trim('\r', '\n');

                if (!string.IsNullOrWhiteSpace(msgContent))
                    messages.Add(msgContent);

                var nextStart = endIndex + 1;
                // One CR after FS is taken as part of the frame. Any other text before the next VT
                // is dropped when that frame is extracted. Example: VT "MSH|..." CR FS CR VT "PID"
                // yields one message "MSH|..." and leaves VT "PID" buffered.
                if (nextStart < content.Length && content[nextStart] == '\r')
                    nextStart++;

                content = content.Substring(nextStart);
            }

            _buffer.Clear();
            _buffer.Append(content);
            return messages;
        }

        private int FindStart(string content)
        {
            return _framingType switch
            {
                Hl7FramingType.Alinity => content.IndexOf(Hl7FramingChars.VT),
                Hl7FramingType.Cobas5800 => content.IndexOf(Hl7FramingChars.VT),
                _ => content.IndexOf(Hl7FramingChars.VT)
            };
        }

        public static string WrapMessage(
            string hl7Message,
            Hl7FramingType framingType)
        {
            return framingType switch
            {
                Hl7FramingType.Alinity =>
                    $"{Hl7FramingChars.VT}{hl7Message}{Hl7FramingChars.FS}\r",
                Hl7FramingType.Cobas5800 =>
                    $"{Hl7FramingChars.VT}{hl7Message}{Hl7FramingChars.FS}\r\n",
                _ => $"{Hl7FramingChars.VT}{hl7Message}{Hl7FramingChars.FS}\r"
            };
        }
    }
}
