/*
 * Builds a snapshot of the scene as a tree of RemoteGameObject nodes to send to the inspector
 * client. GenerateRemoteScene collects the root objects and walks each one depth-first. Every
 * GameObject it visits is registered under a generated id in the caller's map, which the caller
 * later uses to turn ids back into objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TorvaRio.RemoteInspector {
    public static class RemoteSceneGenerator {

        public static RemoteScene GenerateRemoteScene(Dictionary<string, GameObject> idToObjMap) {
            List<RemoteGameObject> rootObjects = new List<RemoteGameObject>();

            foreach (var rootObject in RootUnityObjects) {
                RemoteGameObject remoteObject = CreateGameObject(rootObject, idToObjMap);
                rootObjects.Add(remoteObject);
            }

            return new RemoteScene(rootObjects.ToArray());
        }

        /// <summary>
        /// Iterate all unity objects in the scene and
        /// grab the root objects of each. Return all of the root objects.
        /// </summary>
        private static IEnumerable<GameObject> RootUnityObjects {
            get {
                // includeInactive finds inactive objects too, so a root switched off is still listed.
                IEnumerable<GameObject> gameObjects = UnityEngine.Object.FindObjectsOfType<GameObject>(true);
                HashSet<GameObject> rootObjects = new HashSet<GameObject>();
                foreach (GameObject obj in gameObjects) {
                    // Every object leads to its root, so a root with three children is seen four
                    // times; the set keeps it once.
                    Transform root = obj.transform.root;
                    GameObject rootObj = root.gameObject;

                    // A hidden or static root is skipped together with its whole subtree, since
                    // only roots are walked.
                    if (rootObj.hideFlags != 0 || rootObj.isStatic) {
                        Debug.Log("skipping obj: obj.name = " + obj.name + ", hideflags = " + obj.hideFlags);
                    }
                    else if (!rootObjects.Contains(root.gameObject)) {
                        rootObjects.Add(root.gameObject);
                    }
                }

                return rootObjects;
            }
        }

        private static RemoteGameObject CreateGameObject(GameObject gameObject, Dictionary<string, GameObject> idToObjMap) {
            var childObjects = new List<RemoteGameObject>();

            // Enumerating the transform includes inactive children; children are built first, so
            // they enter the map before their parent.
            foreach (Transform child in gameObject.transform) {
                childObjects.Add(CreateGameObject(child.gameObject, idToObjMap));
            }

            string idStr = GenerateId(gameObject);
            idToObjMap.Add(idStr, gameObject);

            // activeSelf reports the object's own flag, not whether a parent has deactivated it.
            return new RemoteGameObject(idStr, gameObject.name, null, gameObject.activeSelf, childObjects.ToArray());
        }

        private static string GenerateId(GameObject gameObject) {
            // For an object whose hash code is 42, the id is "go-42".
            return "go-" + gameObject.GetHashCode();
        }
    }
}
