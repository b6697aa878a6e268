/*
 * Turns one unframed HL7 text message into an Hl7Message made of segments and a coarse message
 * category. Parse normalizes line endings, splits the text into segment lines and splits each line
 * on '|'. It then checks for an MSH segment and reads its message type to classify the message.
 * GetField and GetSubField return an empty string instead of throwing when an index is out of
 * range.
 */
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Enums;
using ZalneVo.Core.Models;

namespace ZalneVo.Core.Protocols.HL7
{
    public class Hl7MessageParser
    {
        private readonly ILogger<Hl7MessageParser> _logger;

        public Hl7MessageParser(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<Hl7MessageParser>();
        }

        public Hl7Message Parse(string rawMessage, string analyzerAlias)
        {
            // The message starts as invalid, so empty input or an exception returns a message that
            // callers can reject.
            var message = new Hl7Message
            {
                RawMessage = rawMessage,
                AnalyzerAlias = analyzerAlias,
                IsValid = false
            };

            if (string.IsNullOrWhiteSpace(rawMessage))
                return message;

            try
            {
                // CRLF is replaced first so that it becomes one separator rather than two. Lone CR
                // and lone LF both end a segment, and empty lines are dropped.
                var lines = rawMessage.Replace("\r\n", "\n")
                                      .Replace('\r', '\n')
                                      .Split('\n', StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrWhiteSpace(trimmed)) continue;

                    var segment = ParseSegment(trimmed);
                    if (segment != null)
                        message.Segments.Add(segment);
                }

                // Validity depends only on the presence of an MSH segment.
                message.IsValid = message.Segments.Any(s => s.SegmentType == "MSH");
                message.MessageType = ClassifyMessage(message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error parseando mensaje HL7 Alias:{alias}",
                    analyzerAlias);
            }

            return message;
        }

        private Hl7Segment? ParseSegment(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;

            var fields = line.Split('|').ToList();
            if (fields.Count == 0) return null;

            // Field 0 holds the segment name, so Fields[n] lines up with HL7 field n for segments
            // other than MSH.
            return new Hl7Segment
            {
                SegmentType = fields[0],
                Fields = fields,
                RawLine = line
            };
        }

        private AnalyzerMessageType ClassifyMessage(Hl7Message message)
        {
            var msh = message.GetSegment("MSH");
            if (msh == null) return AnalyzerMessageType.Unknown;

            // Index 8 is MSH-9 because MSH-1 is the '|' separator itself, which Split does not
            // return as a field. Example: field 8 "QBP^Q11^QBP_Q11" gives code QBP and trigger
            // Q11, which classifies as Query.
            var messageCode = GetSubField(msh, 8, 0);
            var triggerEvent = GetSubField(msh, 8, 1);

            if (messageCode == "OUL" || messageCode == "ORU")
                return AnalyzerMessageType.PatientResult;

            if (messageCode == "QBP" && triggerEvent == "Q11")
                return AnalyzerMessageType.Query;

            if (messageCode == "ACK" || messageCode == "RSP")
                return AnalyzerMessageType.Acknowledgement;

            return AnalyzerMessageType.Unknown;
        }

        public static string GetSubField(Hl7Segment segment, int fieldIndex, int subIndex)
        {
            // Missing fields or components yield an empty string, so callers can compare codes
            // without null checks.
            if (segment.Fields.Count <= fieldIndex) return string.Empty;

            var subFields = segment.Fields[fieldIndex].Split('^');
            if (subFields.Length <= subIndex) return string.Empty;

            return subFields[subIndex];
        }

        public static string GetField(Hl7Segment segment, int fieldIndex)
        {
            if (segment.Fields.Count <= fieldIndex) return string.Empty;
            return segment.Fields[fieldIndex] ?? string.Empty;
        }
    }
}
