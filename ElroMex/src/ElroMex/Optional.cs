namespace ElroMex
{
    // A cached reference to an object that may be absent. IsSet is worked out once when Object is
    // set, so hot paths test a bool instead of Unity's null check.
    public struct Optional<T> where T : UnityEngine.Object
    {
        T m_Object;

        public bool IsSet { get; private set; }

        public T Object
        {
            get => m_Object;
            set
            {
                m_Object = value;
                IsSet = value != null;
            }
        }
    }
}
