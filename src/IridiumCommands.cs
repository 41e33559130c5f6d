using System.Collections.Generic;
using System.Linq;

namespace SatelliteManager
{
    /// <summary>
    /// Named AT command strings sent to the modem.
    /// </summary>
    public static class IridiumCommands
    {
        /// <summary>
        /// Every entry except "write" and "clear" ends in "\r". Those two are prefixes the caller
        /// finishes with a number and "\r": "write" with 12 bytes becomes "AT+SBDWB=12\r", and
        /// "clear" with 2 equals "clear_buf". "resume" and "enable_radio" send the same text.
        /// </summary>
        private static Dictionary<string, string> _commands = new Dictionary<string, string>()
         {
             { "sync", "AT\r" },
             { "flush","AT*F\r"},
             { "manufacturer", "AT+CGMI\r"},
             { "model", "AT+CGMM\r"},
             { "revision", "AT+CGMR\r" },
             { "rssi", "AT+CSQF\r" },
             { "imei", "AT+GSN\r" },
             { "ring", "AT+CRIS\r" },
             { "status", "AT+SBDSX\r" },
             { "suspend", "AT*R0\r" },
             { "resume", "AT*R1\r" },
             { "power", "AT*P0\r" },
             { "read_binary", "AT+SBDRB\r" },
             { "disable_dtr", "AT&D0\r" },
             { "disable_rts", "AT&K0\r" },
             { "disable_echo", "ATE0\r" },
             { "enable_ring", "AT+SBDMTA=1\r" },
             { "enable_radio", "AT*R1\r" },
             { "disable_alerts", "AT+CIER=0,0,0,0,0\r" },
             { "enable_reg", "AT+SBDAREG=1\r" },
             { "clear_buf", "AT+SBDD2\r" },
             { "session", "AT+SBDIX\r" },
             { "write", "AT+SBDWB=" },
             { "clear", "AT+SBDD" }
        };

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name. Names are not checked anywhere else.
        /// </summary>
        public static string GetCommand(string name)
        {
            return _commands[name];
        }

        /// <summary>
        /// Layout read by ParseMTMessage: data holds length bytes, and checksum is the big-endian
        /// 16-bit value that follows them.
        /// </summary>
        public struct IridiumMessage
        {
            public int length;
            public byte[] data;
            public int checksum;
        }
        /// <summary>
        /// Filled from the session reply fields 1 to 6, in the order the fields are declared here.
        /// </summary>
        public struct IridiumSessionResponse
        {
            //              MO_STATUS : 
            //              0:  MO message, if any, transferred successfully.
            //              1:  MO message, if any, transferred successfully,but the MT message in the queue was too big to be transferred.
            //              2:  MO message, if any, transferred successfully, but the requested Location Update was not accepted.
            //              3:  [Not defined]
            //              4:  GSS reported that the call did not complete in the allowed time.
            //              5:  MO message queue at the GSS is full.
            //              6:  MO message has too many segments.
            //              7:  GSS reported that the session did not complete.
            //              8:  Invalid segment size.
            //              9:  Access is denied.
            //              10: Unacceptablelocation! The IMEI is blocked (i.e. ISU appears onthe System Administrator ISU Lock List).
            //              11: Network is not ready, try again (after waiting approximately one (1) minute).
            //              12: GSS is busy, try again (after waiting approximately one (1) minute).
            //              13: Try again later (after waiting approximately three (3) minutes).
            //              > 13:  Session did not complete, see response for message(call Engineering for help).
            public int MoStatus;
            public int MoSequenceNumber;
            //          MT_STATUS
            //          0: No MT message is queued at the GSS
            //          1: An MT message was successfully received from the GSS
            //          2: An error occurred while attempting to receive an MT message from the GSS
            public int MtStatus;
            public int MtSequenceNumber;
            //          MT_LENGTH
            //          0: There is no Mobile Terminated (MT) message
            public int MtLength;
            //          MT_QUEUED
            //          Number of remaining MT messages to be sent at the GSS
            public int MtQueued;
        }

        /// <summary>
        /// Filled by ReadSatelliteStatus from comma fields 0, 2 and 5 of the status reply.
        /// </summary>
        public struct IridiumStatusResponse
        {
            public bool IsMoMessageInBuffer;
            public bool IsMtMessageInBuffer;
            public int MtNumberOfMessages;
        }
    }
}
