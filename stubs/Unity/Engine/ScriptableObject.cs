// Stand-in for the Unity engine: ScriptableObject and TextAsset.
using System;
using System.Text;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        [NonSerialized] internal LifecycleMessages m_Messages;

        public static ScriptableObject CreateInstance(string className) { var t = TypeFinder.Find(className); return t == null ? null : CreateInstance(t); }
        public static ScriptableObject CreateInstance(Type type) => Create(type, true);
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Create(typeof(T), true);

        internal static ScriptableObject Create(Type type, bool messages)
        {
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type)) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.RegisterScriptable(so);
            if (messages) so.Wake();
            return so;
        }
        internal void Wake()
        {
            m_Messages = LifecycleMessages.For(GetType());
            Lifecycle.Call(this, m_Messages.Awake);
            Lifecycle.Call(this, m_Messages.OnEnable);
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        string m_Text;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Text = text ?? ""; m_Bytes = Encoding.UTF8.GetBytes(m_Text); }
        internal TextAsset(byte[] bytes, string name) { m_Bytes = bytes; this.name = name; }
        public string text
        {
            get
            {
                if (m_Text == null)
                {
                    int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                    m_Text = Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
                }
                return m_Text;
            }
        }
        public byte[] bytes => m_Bytes;
        public override string ToString() => text;
    }
}
