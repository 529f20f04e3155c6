/*
 * Turns messages into UTF-8 JSON lines and back. CreateMessage serializes any Message with its
 * action written by name and placed first, then appends the newline that ends a message.
 * ParseMessage takes one line's bytes and reads "ActionId" before anything else. For SETACTIVE it
 * binds the whole object to SetActiveMessage; for every other action it returns a SimpleMessage
 * with the action alone, so any other fields sent are dropped. Listings travel outward as a
 * RemoteScene whose root objects nest their children as RemoteGameObject trees.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace TorvaRio.RemoteInspector {
    public enum ActionId { DISCONNECT, GETHIERARCHY, SETACTIVE, TOGGLEMONO, TOGGLERENDER, TOGGLECANVAS }

    public class Message {
        /// <summary>
        /// An Order of -2 puts ActionId ahead of subclass fields such as Scene, which have no
        /// explicit order.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter)), JsonProperty(Order = -2)]
        public ActionId ActionId;
    }

    public class SimpleMessage : Message {
        public SimpleMessage(ActionId actionId) {
            ActionId = actionId;
        }
    }

    public class SetActiveMessage : Message {
        public string ObjId;
        public bool SetEnabled;
    }

    public class HierarchyMessage : Message {
        public RemoteScene Scene;

        public HierarchyMessage(RemoteScene scene) {
            ActionId = ActionId.GETHIERARCHY;
            Scene = scene;
        }
    }

    public class RemoteScene {
        public RemoteGameObject[] RootObjects;

        public RemoteScene(RemoteGameObject[] rootObjects) {
            RootObjects = rootObjects;
        }
    }

    public class RemoteGameObject {
        public string Id;
        public string Name;
        public string[] Components;
        public bool Active;
        public RemoteGameObject[] Children;

        public RemoteGameObject(string id, string name, string[] components, bool active, RemoteGameObject[] children) {
            Id = id;
            Name = name;
            Components = components;
            Active = active;
            Children = children;
        }
    }

    /// <summary>
    /// One message per line: a UTF-8 JSON object with the action's name in "ActionId", then "\n".
    /// </summary>
    public static class RemoteInspectorProtocol {
        public static byte[] CreateMessage(Message msg) {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg) + "\n");
        }

        public static Message ParseMessage(byte[] data) {
            JObject json = JObject.Parse(Encoding.UTF8.GetString(data));
            ActionId actionId = json["ActionId"].ToObject<ActionId>();
            // Only SETACTIVE carries data inward; a GETHIERARCHY that arrives also comes back as a
            // bare SimpleMessage, not a HierarchyMessage.
            if (actionId == ActionId.SETACTIVE)
                return json.ToObject<SetActiveMessage>();
            return new SimpleMessage(actionId);
        }
    }
}
