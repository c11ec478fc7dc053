// Stand-in for Unity's UnityEngine.Object: instantiating a copy of a component's game object, destroying,
// and Unity's comparison, by which a destroyed object equals null.
namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name;

        public static T Instantiate<T>(T original) where T : Component
        {
            GameObject copy = original.gameObject.Clone();
            return (T)copy.components[original.gameObject.components.IndexOf(original)];
        }

        public static void Destroy(Object obj)
        {
            // The object is marked destroyed at once, whereas Unity delays the actual destruction
            // until after the current Update loop.
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components)
                {
                    component.destroyed = true;
                }
            }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aAlive = !(a is null) && !a.destroyed, bAlive = !(b is null) && !b.destroyed;
            return aAlive || bAlive ? ReferenceEquals(a, b) : true;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
