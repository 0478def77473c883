/*
 * Shows the binding symbol and name of one ability for a control flag, drawn in red when the
 * ability cannot be cast and in white when it can. Assign rebuilds the icon and label whenever the
 * ability changes or the component is enabled, and it activates or deactivates the GameObject to
 * match. LateUpdateMe compares the cast state and remaining cooldown with the last drawn values
 * and rewrites the label only on a change. Without an Owner, the ability counts as castable.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace ElroMex
{
    public class ControlHUD : MonoBehaviour ,UpdaterInterface
    {

        [SerializeField] INPUTFLAG m_Control;
        [SerializeField] Text m_Label;
        [SerializeField] Text m_Icon;
        [SerializeField] AbilityData m_Ability;

        /// <summary>
        /// Tracks whether an Owner was ever assigned, separately from the reference itself; even a
        /// null Owner set through the property counts as assigned.
        /// </summary>
        bool m_HasOwner = false;
        Character m_Owner;

        public Character Owner
        {
            get => m_Owner;
            set
            {
                m_Owner = value;
                m_HasOwner = true;
            }
        }

        string AssignedLabel { get; set; }
        bool WantUpdate { get; set; }

        public AbilityData Ability
        {
            set
            {
                m_Ability = value;
                Assign();
            }
            get => m_Ability;
        }

        private void OnEnable()
        {
            Assign();
            UpdateManager.AddItem( this );
        }
        private void OnDisable()
        {
            UpdateManager.RemoveItem( this );
        }
        void Assign()
        {
            if( Ability == null )
            {
                m_Icon.text = "";
                m_Label.text = AssignedLabel = "";
                // With no ability the whole GameObject is deactivated and WantUpdate is cleared,
                // so LateUpdateMe does nothing.
                gameObject.SetActive( WantUpdate = false );
                return;
            }

            string symbol = "";
            string prev;
            // A flag that includes a shift modifier with a known label is shown as the shift
            // symbol, "+", then the symbol of the rest; LSHIFT plus ABILITY1 gives the LSHIFT
            // symbol, "+", and the ABILITY1 symbol. If the shift has no label, the combined flag
            // is looked up as it stands.
            if( m_Control.HasFlag( INPUTFLAG.LSHIFT ) && !string.IsNullOrWhiteSpace( Symbolify( INPUTFLAG.LSHIFT, out prev ) ) )
                symbol = prev + "+" + Symbolify(m_Control & ~INPUTFLAG.LSHIFT,out prev);
            else if( m_Control.HasFlag( INPUTFLAG.RSHIFT ) && !string.IsNullOrWhiteSpace( Symbolify( INPUTFLAG.RSHIFT, out prev ) ) )
                symbol = prev + "+" + Symbolify(m_Control & ~INPUTFLAG.RSHIFT, out prev);
            else
                symbol = Symbolify(m_Control, out prev);
            m_Icon.text = symbol;
            m_Label.text = "<color=red>" + (AssignedLabel = Ability.GetName()) + "</color>";
            // Resetting the cache to "not castable, no cooldown" matches the red label just
            // written, so the next LateUpdateMe redraws only if the real state differs.
            LastCast = false; LastCooldown = 0;
            gameObject.SetActive( WantUpdate = true );
        }

        /// <summary>
        /// Only keyboard and mouse bindings are looked up, with key labels taking precedence; an
        /// unbound or unlabelled input yields an empty string.
        /// </summary>
        string Symbolify( INPUTFLAG button , out string lastValue ) 
        {
            string result = "";
            if( InputHistory.KeyControls.TryGetValue( button, out Key key ) && InputHistory.KeyLabels.ContainsKey( key ) )
                result = InputHistory.KeyLabels[key];
            else if( InputHistory.MouseControls.TryGetValue( button, out MouseButton mouse ) && InputHistory.MouseLabels.ContainsKey( mouse ) )
                result = InputHistory.MouseLabels[mouse];
            return lastValue = result;
        }
        bool LastCast
        { get; set; }
        int LastCooldown
        { get; set; }

        public bool m_UseUpdate { get { return false; } }
        public bool m_UseFixedUpdate { get { return false; } }
        public bool m_UseLateUpdate { get { return true; } }
        public void UpdateMe()
        {
        }
        public void FixedUpdateMe()
        {
        }
        public void LateUpdateMe()
        {

            if( !WantUpdate )
                return;
            int CD = Ability.CooldownRemaining;
            bool Cast = !m_HasOwner || Ability.CanCast( Owner );
            if( LastCast != Cast || LastCooldown != CD )
            {
                LastCooldown = CD;
                LastCast = Cast;
                // A cooldown prefix is shown only while the ability cannot be cast; for example, a
                // 5 left on the cooldown gives a red "05 " before the name.
                m_Label.text = Cast ? "<color=white>"+AssignedLabel+"</color>" : "<color=red>" + (LastCooldown > 0 ? LastCooldown.ToString( "00 " ) + AssignedLabel : AssignedLabel) + "</color>";
            }
        }

    }

}
