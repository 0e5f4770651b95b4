/*
 * Holds one message, filled either by the XML serializer from attributes or by MapFromJson from a
 * JSON object, so both sources end in the same properties. Equality and hash use MessageId alone,
 * so two copies with the same id count as one in lists and hash sets whatever their other fields
 * hold.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A chat or system message, read from the server's XML or from a Pusher event's JSON.
    /// </summary>
    [Serializable]
    public class Message : PSObject
    {
        [XmlAttribute]
        public int MessageId { get; set; }

        [XmlAttribute]
        public MessageType MessageType { get; set; }

        [XmlAttribute]
        public string MessageString { get; set; }

        [XmlAttribute]
        public DateTime MessageDate { get; set; }

        [XmlAttribute]
        public int UserId { get; set; }

        [XmlAttribute]
        public string UserName { get; set; }

        [XmlAttribute]
        public int UserSpriteId { get; set; }

        [XmlAttribute]
        public int ToUserId { get; set; }

        [XmlAttribute]
        public int Trophy { get; set; }

        [XmlAttribute]
        public int AllianceId { get; set; }

        [XmlAttribute]
        public string AllianceName { get; set; }

        [XmlAttribute]
        public int AllianceSpriteId { get; set; }

        [XmlAttribute]
        public int ShipDesignId { get; set; }

        [XmlAttribute]
        public int SaleId { get; set; }

        [XmlAttribute]
        public ActivityType ActivityType { get; set; }

        [XmlAttribute]
        public string ActivityArgument { get; set; }

        /// <summary>
        /// A message is the same message in every copy of it (a download, a Pusher event): the chat lists hold each once.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Null or any other type is never equal, while differing text or dates under the same
            // id still compare equal.
            Message other = obj as Message;
            return other != null && other.MessageId == MessageId;
        }

        public override int GetHashCode()
        {
            // The id itself is the hash, which keeps it consistent with Equals.
            return MessageId;
        }

        /// <summary>
        /// Fills the message from a Pusher event's JSON object, whose keys are named as the properties.
        /// </summary>
        public void MapFromJson(string json)
        {
            // The using block disposes the parsed document; malformed JSON throws from Parse
            // before any property is set.
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                foreach (JsonProperty field in document.RootElement.EnumerateObject())
                {
                    // Keys match property names ignoring case, so "messageId" fills MessageId;
                    // keys with no public settable property, and keys whose value is null, are
                    // skipped.
                    PropertyInfo property = GetType().GetProperty(field.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (property == null || !property.CanWrite || field.Value.ValueKind == JsonValueKind.Null)
                    {
                        continue;
                    }

                    // Strings come without their quotes, other kinds as raw JSON text: the number
                    // 42 becomes "42" and true becomes "true", ready for the conversions below.
                    string value = field.Value.ValueKind == JsonValueKind.String ? field.Value.GetString() : field.Value.GetRawText();
                    Type type = property.PropertyType;
                    if (type.IsEnum)
                    {
                        // Spaces are stripped and case ignored, so "alliance" gives
                        // MessageType.Alliance; numeric text such as "3" also parses, and an
                        // unknown name throws, leaving properties from earlier keys already set.
                        property.SetValue(this, Enum.Parse(type, value.Replace(" ", string.Empty), true));
                    }
                    else if (type == typeof(DateTime))
                    {
                        property.SetValue(this, DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        property.SetValue(this, Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }
        }
    }
}
