/*
 * Request and response bases. A request builds its header from the given id plus a fixed product
 * id and server version; a response gets its header from JSON. MessageID on both reads the
 * header's id and gives 0 when there is no header. The two header types differ in their product id
 * property, ProductID versus LapSnapperProductID, so they are kept apart.
 */
using Newtonsoft.Json;

namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    public abstract class LapSnapperMessage
    {
        public LapSnapperMessage(short messageId)
        {
            MessageHeader = new MessageHeader()
            {
                MessageID = messageId,
                ProductID = 10004,
                ServerVersion = 520000
            };
        }

        public MessageHeader MessageHeader { get; set; }

        public short MessageID => MessageHeader?.MessageID ?? 0;
    }

    public class MessageHeader
    {
        [JsonConstructor]
        public MessageHeader()
        {
        }

        public int ServerVersion { get; set; }
        public short MessageID { get; set; }
        public int ProductID { get; set; }
    }

    public abstract class LapSnapperResponseMessage
    {
        public ResponseMessageHeader MessageHeader { get; set; }

        public short MessageID => MessageHeader?.MessageID ?? 0;
    }

    public class ResponseMessageHeader
    {
        [JsonConstructor]
        public ResponseMessageHeader()
        {
        }

        public int ServerVersion { get; set; }
        public short MessageID { get; set; }
        public int LapSnapperProductID { get; set; }
    }
}
