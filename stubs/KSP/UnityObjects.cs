// Stand-in of the Unity engine's object model, so that the plug-in runs outside the game: object
// lifetime, GameObjects, components, behaviours and the transform hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        string objectName;
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        // Destroyed objects compare equal to null, as they do in Unity.
        static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once in this stub, with OnDisable and OnDestroy sent
            // before Destroy returns; Unity defers it to the end of the current frame.
            if (!Dead(obj)) obj.Release();
        }

        internal virtual void Release() { destroyed = true; }

        internal Object Copy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            // Only a GameObject can be copied in this stub. Unity also accepts a component, copies
            // its GameObject and returns the matching component of the copy.
            GameObject source = original as GameObject;
            GameObject copy = source.CopyTree(null);
            if (instantiateInWorldSpace) {
                copy.transform.localPosition = source.transform.position;
                copy.transform.localRotation = source.transform.rotation;
            }
            if (parent != null) copy.transform.SetParent(parent, instantiateInWorldSpace);
            else Engine.MoveTree(copy, Engine.ActiveScene);
            Engine.Sync(copy);
            return copy as T;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T found in Engine.AllObjects<T>()) {
                GameObject owner = found as GameObject ?? (found as Component)?.gameObject;
                if (owner == null || owner.activeInHierarchy && owner.sceneData != null) return found;
            }
            return null;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject owner = target as GameObject ?? ((Component)target).gameObject;
            // A non-root object makes MoveGameObjectToScene throw here, where Unity only logs a
            // warning.
            SceneManager.MoveGameObjectToScene(owner, new Scene(Engine.Persistent));
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal SceneData sceneData;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Transform transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            sceneData = Engine.ActiveScene;
            Engine.objects.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public int layer { get; set; }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public Scene scene { get { return new Scene(sceneData); } }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Sync(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            Engine.Sync(this);
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            Collect(includeInactive, result);
            return result.ToArray();
        }

        internal void Collect<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy) return;
            result.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(includeInactive, result);
        }

        // The copy has the same components and children; behaviours in it are new, not yet awoken.
        internal GameObject CopyTree(Transform parent)
        {
            // The copy keeps the original's name, without the "(Clone)" that Unity appends to an
            // instantiated object.
            GameObject copy = (GameObject)Copy();
            // Component fields are copied shallowly here: a reference to an object inside the
            // copied tree still points at the original, and a list or array field is shared. Unity
            // copies such fields and points these references at the copy.
            copy.components = components.Select(component => component.CopyFor(copy)).ToList();
            copy.transform.parentTransform = parent;
            copy.sceneData = parent == null ? null : parent.gameObject.sceneData;
            if (parent != null) parent.children.Add(copy.transform);
            Engine.objects.Add(copy);
            foreach (Transform child in transform.children) child.gameObject.CopyTree(copy.transform);
            return copy;
        }

        internal override void Release()
        {
            Transform own = transform;
            foreach (Transform child in own.children.ToArray()) child.gameObject.Release();
            foreach (Component component in components.ToArray())
                if (component != own) component.Release();
            own.destroyed = true;
            base.Release();
            if (own.parentTransform != null) own.parentTransform.children.Remove(own);
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            gameObject.Collect(includeInactive, result);
        }

        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        internal virtual Component CopyFor(GameObject owner)
        {
            Component copy = (Component)Copy();
            copy.gameObject = owner;
            return copy;
        }

        internal override void Release()
        {
            base.Release();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set { if (isEnabled == value) return; isEnabled = value; Engine.Sync(gameObject); }
        }

        public bool isActiveAndEnabled { get { return !destroyed && isEnabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        // What the engine has called so far: Awake, OnEnable (without OnDisable since), Start.
        internal bool awoken, live, started;

        internal override Component CopyFor(GameObject owner)
        {
            MonoBehaviour copy = (MonoBehaviour)base.CopyFor(owner);
            copy.awoken = copy.live = copy.started = false;
            return copy;
        }

        internal override void Release()
        {
            if (live) { live = false; Engine.Call(this, "OnDisable"); }
            if (awoken) Engine.Call(this, "OnDestroy");
            base.Release();
        }
    }

    public sealed class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return parentTransform; } }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        internal Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); } }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, scale = lossyScale;
            Quaternion worldRotation = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) {
                newParent.children.Add(this);
                Engine.MoveTree(gameObject, newParent.gameObject.sceneData);
            }
            if (worldPositionStays) {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            Engine.Sync(gameObject);
        }

        internal override Component CopyFor(GameObject owner)
        {
            Transform copy = (Transform)base.CopyFor(owner);
            copy.parentTransform = null;
            copy.children = new List<Transform>();
            return copy;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = (parent == null ? point : parent.InverseTransformPoint(point)) - localPosition;
            Vector3 unscaled = Quaternion.Inverse(localRotation) * local;
            return new Vector3(unscaled.x / localScale.x, unscaled.y / localScale.y, unscaled.z / localScale.z);
        }

        // A transform counts as a child of itself, as in Unity.
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == ancestor) return true;
            return false;
        }
    }
}
