/*
 * Shows one random line from the "tips" text resource. The lines are loaded once into a static
 * array shared by all instances. Splitting on both '\n' and '\r' with empty entries removed keeps
 * CRLF files from producing blank tips. Refresh can be called again to pick another tip.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ElroMex
{
    public class DeathTip : MonoBehaviour
    {

        static string[] m_Tips;
        Text m_Text;

        void Awake()
        {
            if( m_Tips == null )
                m_Tips = ((TextAsset)Resources.Load( "tips" )).text.Split( new char[] { '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries );
            m_Text = GetComponent<Text>();
        }

        void Start()
        {
            Refresh();
        }
        public void Refresh()
        {
            if( m_Tips != null && m_Tips.Length > 0 && m_Text != null )
                m_Text.text = m_Tips[Random.Range( 0, m_Tips.Length )];
        }

    }

}
