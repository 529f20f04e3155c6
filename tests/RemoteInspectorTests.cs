/*
 * Exercises RemoteInspector over real TCP sockets on localhost, with no engine running it. The
 * constructor starts a fresh inspector on port 0, so the system picks a free port, which Connect
 * reads back from Listener. Pump plays the frame loop, calling Update every 5 ms until a condition
 * holds and failing after 5 seconds. Receive and Listing use it to wait for a whole reply line.
 * Objects get per-test name prefixes because every test sees all objects made before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The stand-in engine keeps one list of objects for the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaRio.RemoteInspector {
    public class RemoteInspectorTests {
        private class Script : MonoBehaviour {
        }

        private readonly RemoteInspector inspector;

        public RemoteInspectorTests() {
            inspector = new GameObject("inspector").AddComponent<RemoteInspector>();
            inspector.ListenPort = 0;
            inspector.Start();
        }

        private TcpClient Connect() {
            // With port 0, LocalEndpoint reports the port actually bound.
            return new TcpClient("localhost", ((IPEndPoint)inspector.Listener.LocalEndpoint).Port);
        }

        /// <summary>
        /// The condition is checked before each Update, so one that already holds runs no frame at
        /// all.
        /// </summary>
        private void Pump(Func<bool> done) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done()) {
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                inspector.Update();
                Thread.Sleep(5);
            }
        }

        private static void Send(TcpClient client, string lines) {
            byte[] data = Encoding.UTF8.GetBytes(lines);
            client.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// Reads only bytes already buffered, one at a time, and stops once the data ends in a
        /// newline; everything gathered is parsed as one object.
        /// </summary>
        private JObject Receive(TcpClient client) {
            List<byte> data = new List<byte>();
            Pump(() => {
                while (client.Available > 0)
                    data.Add((byte)client.GetStream().ReadByte());
                return data.Count > 0 && data[data.Count - 1] == '\n';
            });
            return JObject.Parse(Encoding.UTF8.GetString(data.ToArray()));
        }

        private JObject Listing(TcpClient client, string lines) {
            // Sending the given lines and the GETHIERARCHY in one write lets the listing show what
            // those earlier messages did.
            Send(client, lines + "{\"ActionId\":\"GETHIERARCHY\"}\n");
            JObject listing = Receive(client);
            Assert.Equal("GETHIERARCHY", (string)listing["ActionId"]);
            return listing;
        }

        private static JObject Find(JObject listing, string name) {
            // Searches every depth of the tree by "Name", so null means the object is nowhere in
            // the listing.
            return listing.Descendants().OfType<JObject>().FirstOrDefault(o => (string)o["Name"] == name);
        }

        [Fact]
        public void ServesOneClientAtATimeUntilItDisconnectsOrCloses() {
            TcpClient first = Connect();
            TcpClient second = Connect();
            Pump(() => inspector.Client != null);
            Listing(first, "");
            // Both clients are connected, but only the first is served; the second waits until the
            // first is gone.
            Send(first, "{\"ActionId\":\"DISCONNECT\"}\n");
            first.ReceiveTimeout = 5000;
            Pump(() => inspector.Client == null);
            // A read of 0 bytes is end of stream, showing the inspector closed the socket; the
            // timeout bounds the wait.
            Assert.Equal(0, first.GetStream().Read(new byte[1], 0, 1));

            Listing(second, "");
            second.Close();
            Pump(() => inspector.Client == null);
            TcpClient third = Connect();
            Listing(third, "");

            // Closing with a reply unread resets the connection, so the game's next write fails.
            Send(third, "{\"ActionId\":\"GETHIERARCHY\"}\n");
            Pump(() => third.Available > 0);
            third.Close();
            // The pause lets the reset reach the socket before Disconnect writes to it; after that
            // failure a new client must still be served.
            Thread.Sleep(100);
            inspector.Disconnect();
            Pump(() => inspector.Client == null);
            Listing(Connect(), "");
        }

        [Fact]
        public void ListsRootsWithAllChildrenButHiddenAndStaticOnes() {
            GameObject root = new GameObject("L-root");
            GameObject child = new GameObject("L-child");
            child.transform.parent = root.transform;
            child.SetActive(false);
            new GameObject("L-grandchild").transform.parent = child.transform;
            GameObject hidden = new GameObject("L-hidden");
            hidden.hideFlags = HideFlags.HideInHierarchy;
            new GameObject("L-hidden-child").transform.parent = hidden.transform;
            new GameObject("L-static").isStatic = true;

            JObject listing = Listing(Connect(), "");

            Assert.True((bool)Find(listing, "L-root")["Active"]);
            // L-child is the only child of L-root, so it is at index 0.
            Assert.False((bool)Find(listing, "L-root")["Children"][0]["Active"]);
            Assert.Equal("L-grandchild", (string)Find(listing, "L-child")["Children"][0]["Name"]);
            Assert.Null(Find(listing, "L-hidden"));
            Assert.Null(Find(listing, "L-hidden-child"));
            Assert.Null(Find(listing, "L-static"));
        }

        [Fact]
        public void SetActiveSwitchesAListedObjectOnlyAndKeepsServing() {
            GameObject root = new GameObject("S-root");
            TcpClient client = Connect();
            // The id is built as "go-" followed by the object's hash code, the form the listing
            // uses.
            string setActive = "{\"ActionId\":\"SETACTIVE\",\"ObjId\":\"go-" + root.GetHashCode() + "\",\"SetEnabled\":false}\n";

            // Before any listing the id is unknown; the message after it in the same write is served.
            Assert.NotNull(Find(Listing(client, setActive), "S-root"));
            Assert.True(root.activeSelf);

            // The first listing made the id known, so this time the SETACTIVE ahead of it is
            // applied and the listing shows it.
            JObject listing = Listing(client, setActive);
            Assert.False((bool)Find(listing, "S-root")["Active"]);
            // Only SetEnabled contains "false", so the Replace flips just that flag.
            Send(client, setActive.Replace("false", "true"));
            Pump(() => root.activeSelf);
        }

        [Fact]
        public void TogglesSwitchEveryScriptRendererAndCanvasOffThenBackOn() {
            TcpClient client = Connect();
            Toggle<Script>(client, "TOGGLEMONO");
            Toggle<Renderer>(client, "TOGGLERENDER");
            Toggle<Canvas>(client, "TOGGLECANVAS");
        }

        /// <summary>
        /// The components are dynamic because Renderer and Behaviour each declare their own enabled
        /// field with no common type.
        /// </summary>
        private void Toggle<T>(TcpClient client, string action) where T : Component, new() {
            dynamic component = new GameObject(action).AddComponent<T>();
            Send(client, "{\"ActionId\":\"" + action + "\"}\n");
            Pump(() => !component.enabled);
            // Switching every script off must leave the inspector's own component enabled.
            Assert.True(inspector.enabled);

            // Made while the others are off, so the next toggle leaves it alone.
            dynamic later = new GameObject(action).AddComponent<T>();
            later.enabled = false;
            Send(client, "{\"ActionId\":\"" + action + "\"}\n");
            // The second toggle turns back on what the first switched off.
            Pump(() => component.enabled);
            Assert.False(later.enabled);
        }

        [Fact]
        public void DisconnectFromTheGameTellsTheClient() {
            TcpClient client = Connect();
            Pump(() => inspector.Client != null);
            // A disconnect started by the game sends DISCONNECT to the client.
            inspector.Disconnect();
            Assert.Equal("DISCONNECT", (string)Receive(client)["ActionId"]);
        }

        [Fact]
        public void OnDestroyClosesTheClientAndStopsListening() {
            TcpClient client = Connect();
            Pump(() => inspector.Client != null);
            int port = ((IPEndPoint)inspector.Listener.LocalEndpoint).Port;
            inspector.OnDestroy();
            client.ReceiveTimeout = 5000;
            Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
            // Once listening has stopped, a new connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient("localhost", port));
        }
    }
}
