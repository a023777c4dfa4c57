/*
 * Stand-in for the Unity engine: vectors, bounds, transforms with position and scale (no rotation),
 * game objects and components, whose Awake AddComponent calls.
 */
using System;
using System.Reflection;

namespace UnityEngine {
    public struct Vector3 {
        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);
        public static readonly Vector3 one = new Vector3(1f, 1f, 1f);
        public float x, y, z;

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude {
            get { return x * x + y * y + z * z; }
        }

        public static Vector3 operator -(Vector3 a, Vector3 b) {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) {
            var k = Math.Min(1f, maxLength / (float)Math.Sqrt(vector.sqrMagnitude));
            return new Vector3(vector.x * k, vector.y * k, vector.z * k);
        }
    }

    public static class Mathf {
        public static float Min(float a, float b) {
            return Math.Min(a, b);
        }
    }

    public struct Bounds {
        private readonly Vector3 min, max;

        public Bounds(Vector3 center, Vector3 size) {
            min = new Vector3(center.x - size.x / 2f, center.y - size.y / 2f, center.z - size.z / 2f);
            max = new Vector3(center.x + size.x / 2f, center.y + size.y / 2f, center.z + size.z / 2f);
        }

        public Vector3 ClosestPoint(Vector3 point) {
            return new Vector3(Math.Clamp(point.x, min.x, max.x), Math.Clamp(point.y, min.y, max.y), Math.Clamp(point.z, min.z, max.z));
        }
    }

    public class Object {
        public string name;
    }

    public class GameObject : Object {
        public readonly Transform transform;

        public GameObject() {
            transform = new Transform { gameObject = this };
        }

        public T AddComponent<T>() where T : Component, new() {
            var component = new T { gameObject = this };
            // Only a non-public Awake declared on T is called here; Unity calls Awake whatever its
            // access, and also runs OnEnable and later Start, which this stub never calls.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object {
        public GameObject gameObject;

        public Transform transform {
            get { return gameObject.transform; }
        }
    }

    public class MonoBehaviour : Component {
    }

    public class Transform : Component {
        public Vector3 position;
        public Vector3 localScale = Vector3.one;

        public Vector3 TransformPoint(Vector3 point) {
            return new Vector3(position.x + point.x * localScale.x, position.y + point.y * localScale.y, position.z + point.z * localScale.z);
        }

        public Vector3 InverseTransformPoint(Vector3 point) {
            return new Vector3((point.x - position.x) / localScale.x, (point.y - position.y) / localScale.y, (point.z - position.z) / localScale.z);
        }
    }
}
