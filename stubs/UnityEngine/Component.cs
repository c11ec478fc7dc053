// Stand-in for Unity's Component, Transform and Rigidbody2D: plain data, no physics.
namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        internal Component Copy()
        {
            return (Component)MemberwiseClone();
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Vector3 eulerAngles;
        public Vector3 localScale = new Vector3(1, 1, 1);
    }

    public sealed class Rigidbody2D : Component
    {
        /// <summary>
        /// Nothing moves the body by this velocity, since the stub engine has no physics step; in
        /// Unity, physics moves a Rigidbody2D by its velocity every fixed step.
        /// </summary>
        public Vector2 velocity;
    }
}
