/*
 * Runs a single-connection TCP server inside a Unity scene so a remote tool can inspect and change
 * it. Start opens the listener. Each Update then either accepts a waiting client without blocking,
 * or reads the bytes that have arrived, splits them into newline-separated messages and dispatches
 * each one through OnReceive. A hierarchy request refreshes the id-to-object map that later
 * set-active commands resolve against, and the toggle commands switch whole kinds of component off
 * and back on. Replies go out as asynchronous writes, and after Close the next Update may accept a
 * new client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace TorvaRio.RemoteInspector {
    public class RemoteInspector : MonoBehaviour {

        /// <summary>
        /// Port the listener binds in Start; changing it later does not move a listener that is
        /// already open.
        /// </summary>
        public int ListenPort = 1234;



        private TcpListener tcpListener;
        /// <summary>
        /// Only one client is served: while this field is set, pending connections are left
        /// waiting.
        /// </summary>
        private TcpClient tcpClient;

        /// <summary>
        /// Null until the first GETHIERARCHY, then replaced on each one, so SETACTIVE resolves only
        /// ids from the latest hierarchy sent.
        /// </summary>
        private Dictionary<string, GameObject> idToObjMap;



        /// <summary>
        /// Each array is non-null exactly while its toggle is in the off state, and holds the
        /// components that toggle switched off so the next call restores only those.
        /// </summary>
        private Renderer[] disabledRenderers;
        private MonoBehaviour[] disabledMonobehaviours;
        private Canvas[] disabledCanvases;

        public TcpListener Listener {
            get { return tcpListener; }
        }

        public TcpClient Client {
            get { return tcpClient; }
        }

        public void Start() {
            // Binds to the first address the localhost lookup returns, so the inspector listens on
            // that one address rather than on every interface.
            var ipAddresses = Dns.GetHostEntry("localhost").AddressList;

            tcpListener = new TcpListener(ipAddresses[0], ListenPort);
            // A backlog of one is enough because at most one client is accepted at a time.
            tcpListener.Start(1);
        }

        public void OnDestroy() {
            if (tcpClient != null) {
                tcpClient.GetStream().Close();
                tcpClient.Close();
            }
            tcpListener.Stop();
        }

        public void Update() {
            if (tcpClient == null) {
                // Pending is checked first because AcceptTcpClient blocks until a client arrives,
                // which would freeze the main thread.
                if (tcpListener.Pending()) {
                    UnityEngine.Debug.Log("Received connection request, connection.");

                    tcpClient = tcpListener.AcceptTcpClient();
                    tcpClient.SendTimeout = 2500;


                }

                // Nothing is read in the frame a client is accepted; reading starts on the next
                // Update.
                return;
            }

            // Connected reflects the last socket operation, so a peer that has closed is seen by a
            // socket that polls readable with nothing to read. Once a write has failed, Connected is
            // false and GetStream throws, so the stream is only taken while connected.
            if (tcpClient.Connected && !(tcpClient.Client.Poll(0, SelectMode.SelectRead) && tcpClient.Available == 0)) {
                NetworkStream tcpStream = tcpClient.GetStream();
                if (tcpStream.DataAvailable) {


                    // One Read per frame takes whatever bytes have arrived, up to 1 MiB, and
                    // hands each line of it on as one message; one split across reads is not
                    // joined.
                    byte[] receiveBytes = new byte[1024 * 1024]; // 1Mb, overkill, but who cares
                    int bytesRead = tcpStream.Read(receiveBytes, 0, receiveBytes.Length);

                    UnityEngine.Debug.Log("[remoteinspector] RECEIVED " + bytesRead + " bytes");
                    // Copying into an array sized to bytesRead keeps the unused zero bytes of the
                    // large buffer out of the decoded text.
                    byte[] data = new byte[bytesRead];
                    Array.Copy(receiveBytes, data, bytesRead);

                    // For example, "a\n\nb\n" yields the two messages "a" and "b", since empty
                    // entries are dropped.
                    foreach (string line in Encoding.UTF8.GetString(data).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                        OnReceive(Encoding.UTF8.GetBytes(line));
                    }
                }

            }
            else {
                // Reached when the peer has closed or a write has failed; Close clears tcpClient
                // so a new client can connect.
                Close();
            }
        }

        public void Disconnect() {
            // Only sends the DISCONNECT command; nothing is closed here, and teardown happens
            // later when Update or OnReceive calls Close.
            SendMessage(new SimpleMessage(ActionId.DISCONNECT));
        }



        /// <summary>
        /// Writes asynchronously so the frame is not held up by a large hierarchy; the callback
        /// runs off the main thread and only logs and ends the write; a write to a peer that has gone
        /// is logged, and Update then closes the connection.
        /// </summary>
        private void SendMessage(Message msg) {
            // Expects a connected client, since tcpClient is used without a null check.
            byte[] data = RemoteInspectorProtocol.CreateMessage(msg);

            if (tcpClient.GetStream().CanWrite) {

                NetworkStream stream = tcpClient.GetStream();
                // The byte count is logged when the callback runs, before EndWrite reports whether
                // the write succeeded.
                stream.BeginWrite(data, 0, data.Length, (result) => {
                    UnityEngine.Debug.Log("[remoteinspector] Sent " + data.Length + " bytes.");
                    try {
                        stream.EndWrite(result);
                    }
                    catch (Exception e) {
                        UnityEngine.Debug.LogError("[remoteinspector] Send failed: " + e.Message);
                    }
                }, null);
            }
            else {
                UnityEngine.Debug.LogError("dafuq");
            }

        }

        private void Close() {
            UnityEngine.Debug.Log("[remoteinspector] closing connection");
            if (tcpClient.Connected) {
                tcpClient.GetStream().Flush();
                tcpClient.GetStream().Close();
            }
            tcpClient.Close();
            // Clearing the field is what lets Update accept the next pending client.
            tcpClient = null;
        }
        private void OnReceive(byte[] data) {
            // Each line is parsed on its own, and its action id picks the handler.
            Message msg = RemoteInspectorProtocol.ParseMessage(data);

            switch (msg.ActionId) {
                case ActionId.DISCONNECT:
                    Close();
                    break;
                case ActionId.GETHIERARCHY:
                    SendHierarchy();
                    break;
                case ActionId.SETACTIVE:
                    SetActiveMessage setActiveMessage = msg as SetActiveMessage;
                    UnityEngine.Debug.Log("setactive(\"" + setActiveMessage.ObjId + "\"): " + setActiveMessage.SetEnabled);
                    GameObject target;
                    // Ids are only known after a GETHIERARCHY; before that the map is null and
                    // every id is reported as unknown.
                    if (idToObjMap != null && setActiveMessage.ObjId != null && idToObjMap.TryGetValue(setActiveMessage.ObjId, out target)) {
                        // Children follow the target's active state, so deactivating it also hides
                        // its whole subtree.
                        target.SetActive(setActiveMessage.SetEnabled);
                    }
                    else {
                        UnityEngine.Debug.LogError("Unknown object id received: " + setActiveMessage.ObjId);
                    }
                    break;


                case ActionId.TOGGLEMONO:
                    ToggleMonobehaviours();
                    break;
                case ActionId.TOGGLERENDER:
                    ToggleRenderers();
                    break;
                case ActionId.TOGGLECANVAS:
                    ToggleCanvases();
                    break;
                default:
                    UnityEngine.Debug.LogError("Unknown actionId received: " + msg.ActionId);
                    break;
            }
        }

        /// <summary>
        /// Acts as a switch: the first call disables every enabled MonoBehaviour except this one and
        /// remembers them, the next call re-enables exactly those. Components created in between
        /// are not affected.
        /// </summary>
        private void ToggleMonobehaviours() {
            if (disabledMonobehaviours != null) {
                foreach (MonoBehaviour b in disabledMonobehaviours) {
                    if (b != null)
                        b.enabled = true;
                }
                disabledMonobehaviours = null;
            }
            else {
                //Find objects with monobehaviours
                List<MonoBehaviour> l = new List<MonoBehaviour>();
                // FindObjectsOfType without arguments skips inactive objects, so components on
                // inactive GameObjects are neither disabled nor later restored.
                MonoBehaviour[] mb = FindObjectsOfType<MonoBehaviour>();
                foreach (MonoBehaviour b in mb) {
                    // Excluding this component keeps Update running; otherwise the connection
                    // would stop being serviced and the toggle could never be reversed.
                    if (b != this && b.enabled) {
                        l.Add(b);
                        b.enabled = false;
                    }
                }
                disabledMonobehaviours = l.ToArray();
            }
        }
        /// <summary>
        /// Same switch as ToggleMonobehaviours, applied to Canvas components, which hides the UI
        /// they draw.
        /// </summary>
        private void ToggleCanvases() {
            if (disabledCanvases != null) {
                foreach (Canvas b in disabledCanvases) {
                    // The null check skips canvases destroyed while switched off, which Unity
                    // reports as null.
                    if (b != null)
                        b.enabled = true;
                }
                disabledCanvases = null;
            }
            else {
                List<Canvas> l = new List<Canvas>();
                Canvas[] canvases = FindObjectsOfType<Canvas>();
                foreach (Canvas b in canvases) {
                    if (b.enabled) {
                        l.Add(b);
                        b.enabled = false;
                    }
                }
                disabledCanvases = l.ToArray();
            }
        }
        /// <summary>
        /// Same switch for every enabled Renderer on active objects, which hides what they draw
        /// without deactivating the objects.
        /// </summary>
        private void ToggleRenderers() {
            if (disabledRenderers != null) {
                foreach (Renderer b in disabledRenderers) {
                    if (b != null)
                        b.enabled = true;
                }
                disabledRenderers = null;
            }
            else {
                List<Renderer> l = new List<Renderer>();
                Renderer[] renderers = FindObjectsOfType<Renderer>();
                foreach (Renderer b in renderers) {
                    if (b.enabled) {
                        l.Add(b);
                        b.enabled = false;
                    }
                }
                disabledRenderers = l.ToArray();
            }
        }
        private void SendHierarchy() {
            // A fresh map drops ids from earlier snapshots, so a stale id is reported as unknown
            // rather than resolving to an old entry.
            idToObjMap = new Dictionary<string, GameObject>();

            // The generator fills the map while it builds the scene, so the map is complete before
            // the message goes out.
            RemoteScene toSend = RemoteSceneGenerator.GenerateRemoteScene(idToObjMap);
            SendMessage(new HierarchyMessage(toSend));
        }

    }
}
