/*
 * Fills a Text with the symbol for a control, matched to the input device in use. The text is
 * rebuilt on each active-device change raised by InputHistory, and whenever TrackedInput is
 * assigned. In the two preference modes a fixed key or mouse button is shown on keyboard and
 * mouse, and the fixed gamepad button on a pad. In dynamic mode the flag is looked up through the
 * rebinding dictionaries. A failed lookup is logged and blanks the label.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace ElroMex
{
    [RequireComponent( typeof( Text ) )]
    public class ControlLabel : MonoBehaviour
    {

        /// <summary>
        /// Last device type received, kept so the TrackedInput setter can redraw without waiting
        /// for a device change; before Start it holds the enum default.
        /// </summary>
        InputHistory.INPUTTYPE DeviceType
        { get; set; }

        [SerializeField] GamepadButton m_Button;
        [SerializeField] Key m_Key;
        [SerializeField] MouseButton m_Mouse;
        [SerializeField] INPUTFLAG m_DynamicInput;
        [SerializeField] USETYPE m_UseType;
        Text m_Label;

        enum USETYPE
        {
            PREFER_KEY,
            PREFER_MOUSE,
            DYNAMIC_INPUT
        }

        public INPUTFLAG TrackedInput
        {
            get => m_DynamicInput;
            set
            {
                m_DynamicInput = value;
                OnActiveDeviceChange(DeviceType);
            }
        }

        void Awake()
        {
            m_Label = GetComponent<Text>();
        }
        private void Start()
        {
            InputHistory.Instance.OnActiveDeviceChange += OnActiveDeviceChange;
            OnActiveDeviceChange(InputHistory.Instance.ActiveInputDevice);
        }
        private void OnActiveDeviceChange( InputHistory.INPUTTYPE type )
        {
            DeviceType = type;
            try
            {
                string prev;
                if( m_UseType == USETYPE.DYNAMIC_INPUT )
                {
                    // Shift-modified flags render as the shift symbol, "+", then the symbol of the
                    // remaining flags, as long as the shift itself has a label.
                    if( m_DynamicInput.HasFlag( INPUTFLAG.LSHIFT ) && !string.IsNullOrWhiteSpace( SymbolifyDynamic( INPUTFLAG.LSHIFT, type, out prev ) ) )
                        m_Label.text = prev + "+" + SymbolifyDynamic( m_DynamicInput & ~INPUTFLAG.LSHIFT, type, out prev );
                    else if( m_DynamicInput.HasFlag( INPUTFLAG.RSHIFT ) && !string.IsNullOrWhiteSpace( SymbolifyDynamic( INPUTFLAG.RSHIFT, type, out prev ) ) )
                        m_Label.text = prev + "+" + SymbolifyDynamic( m_DynamicInput & ~INPUTFLAG.RSHIFT,  type, out prev );
                    else
                        m_Label.text = SymbolifyDynamic(m_DynamicInput, type, out prev);
                }
                else if( type.HasFlag( InputHistory.INPUTTYPE.KBM ) )
                    m_Label.text = m_UseType == USETYPE.PREFER_KEY ? InputHistory.KeyLabels[m_Key] : InputHistory.MouseLabels[m_Mouse];
                else if( type.HasFlag( InputHistory.INPUTTYPE.GAMEPAD ) )
                    m_Label.text = type.HasFlag( InputHistory.INPUTTYPE.PS ) ? InputHistory.DualshockLabels[m_Button] : InputHistory.GamepadLabels[m_Button];

            }
            catch( System.Exception )
            {
                // The message names the dynamic flag even when one of the fixed modes failed.
                Debug.LogError( "Could not retrieve control label for " + m_DynamicInput );
                m_Label.text = "";
            }
        }
        string SymbolifyDynamic( INPUTFLAG button, InputHistory.INPUTTYPE device , out string lastValue )
        {
            string result = "";
            // The KBM branch tests the device argument while the gamepad branch tests DeviceType;
            // the two agree because OnActiveDeviceChange stores the type before calling here.
            if( device .HasFlag( InputHistory.INPUTTYPE.KBM ) )
            {
                if( InputHistory.KeyControls.TryGetValue( button, out Key key ) && InputHistory.KeyLabels.ContainsKey( key ) )
                    result = InputHistory.KeyLabels[key];
                else if( InputHistory.MouseControls.TryGetValue( button, out MouseButton mouse ) && InputHistory.MouseLabels.ContainsKey( mouse ) )
                    result = InputHistory.MouseLabels[mouse];
            }
            else if( DeviceType.HasFlag( InputHistory.INPUTTYPE.GAMEPAD ) && InputHistory.JoyControls.TryGetValue( button,out GamepadButton joy ) )
            {
                // A gamepad button missing from the symbol table is ignored, leaving an empty
                // result.
                try
                {
                    if( DeviceType.HasFlag( InputHistory.INPUTTYPE.PS ) )
                        result = InputHistory.DualshockLabels[joy];
                    else
                        result = InputHistory.GamepadLabels[joy];
                }
                catch( System.Exception )
                {
                }
            }
            return lastValue = result;
        }
    }

}
