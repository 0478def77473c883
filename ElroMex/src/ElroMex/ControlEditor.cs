/*
 * Drives one row of a rebinding menu for a single INPUTFLAG. The row shows the action name, its
 * current keyboard or mouse binding and its gamepad binding. Each of the two buttons starts a
 * coroutine that waits up to ten seconds for a new press. On a press, the coroutine writes the
 * binding into InputHistory's shared dictionaries and saves the config; on timeout, it only
 * restores the previous label. Because the class runs in edit mode too, OnEnable loads
 * InputHistory itself when it has not been set up yet.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace ElroMex
{

    [ExecuteInEditMode]
    public class ControlEditor : MonoBehaviour
    {
        /// <summary>
        /// Display name for each rebindable flag; m_Input must be one of these keys, or the lookup
        /// in OnEnable throws.
        /// </summary>
        static Dictionary<INPUTFLAG, string> m_InputName = new Dictionary<INPUTFLAG, string>()
        {
            {INPUTFLAG.UP, "Up"},
            {INPUTFLAG.DOWN, "Down"},
            {INPUTFLAG.LEFT, "Left"},
            {INPUTFLAG.RIGHT, "Right"},
            {INPUTFLAG.DODGE, "Dodge"},
            {INPUTFLAG.GUARD, "Guard"},
            {INPUTFLAG.SPECIAL, "Stalk"},
            {INPUTFLAG.DPAD_UP, "Interact"},
            {INPUTFLAG.BASICATTACK, "Light Attack"},
            {INPUTFLAG.HEAVYATTACK, "Heavy Attack"},
            {INPUTFLAG.JUMP, "Jump"},
            {INPUTFLAG.DPAD_DOWN, "Morph"},
            {INPUTFLAG.LSHIFT, "Ability Set 1"},
            {INPUTFLAG.RSHIFT, "Ability Set 2"},
            {INPUTFLAG.ABILITY1, "Ability Slot 1"},
            {INPUTFLAG.ABILITY2, "Ability Slot 2"},
            {INPUTFLAG.ABILITY3, "Ability Slot 3"},
            {INPUTFLAG.ABILITY4, "Ability Slot 4"},
            {INPUTFLAG.ABILITY5, "Ability Slot 5"},
            {INPUTFLAG.ABILITY6, "Ability Slot 6"},
            {INPUTFLAG.ABILITY7, "Ability Slot 7"},
            {INPUTFLAG.ABILITY8, "Ability Slot 8"}
        };

        [SerializeField] INPUTFLAG m_Input;

        [SerializeField] Text m_Label;
        [SerializeField] Text m_KeyLabel;
        [SerializeField] Text m_JoyLabel;
        [SerializeField] Button m_KeyButton;
        [SerializeField] Button m_JoyButton;
        [SerializeField] Font m_Symbols;
        [SerializeField] Font m_Text;

        private void OnEnable()
        {
            // Returns before touching anything when any UI reference is unassigned.
            if( m_Label == null || m_KeyLabel == null || m_JoyLabel == null || m_KeyButton == null || m_JoyButton == null )
                return;
            // A null MouseControls dictionary is taken to mean InputHistory has not been
            // initialised, so devices are set up and the saved config is read first.
            if( InputHistory.MouseControls == null )
            {
                InputHistory.InitDevices();
                InputHistory.LoadConfig();
            }

            m_Label.text = m_InputName[m_Input];
            // A mouse binding wins over a key binding for the keyboard label when a loaded config
            // holds both.
            if( InputHistory.MouseControls.ContainsKey( m_Input ) )
            {
                SetLabel( InputHistory.MouseControls[m_Input] );
            }
            else if( InputHistory.KeyControls.ContainsKey( m_Input ) )
            {
                SetLabel( InputHistory.KeyControls[m_Input] );
            }
            else
            {
                // A single space, not an empty string, marks an unbound keyboard slot.
                m_KeyLabel.text = " ";
            }
            if( InputHistory.JoyControls.ContainsKey( m_Input ) )
                SetLabel(Gamepad.current, InputHistory.JoyControls[m_Input]);
            else m_JoyLabel.text = " ";


            m_KeyButton.interactable = true;
            m_JoyButton.interactable = true;
            // Listeners are cleared before adding, so enabling the row repeatedly does not make
            // one click start several listening coroutines.
            m_KeyButton.onClick.RemoveAllListeners();
            m_KeyButton.onClick.AddListener( () => { StartCoroutine( ListenForKey() ); } );
            m_JoyButton.onClick.RemoveAllListeners();
            m_JoyButton.onClick.AddListener( () => { StartCoroutine( ListenForJoy() ); } );

        }
        /// <summary>
        /// Known buttons are shown as a symbol in the symbol font; anything else falls back to the
        /// enum name in the text font, such as "MouseButton." followed by the value.
        /// </summary>
        void SetLabel( MouseButton button )
        {
            if( InputHistory.MouseLabels.ContainsKey( button ) )
            {
                m_KeyLabel.text = InputHistory.MouseLabels[button];
                m_KeyLabel.font = m_Symbols;
            }
            else
            {
                m_KeyLabel.text = "MouseButton." + button;
                m_KeyLabel.font = m_Text;
            }
        }
        void SetLabel( Key key )
        {
            if( InputHistory.KeyLabels.ContainsKey( key ) )
            {
                m_KeyLabel.text = InputHistory.KeyLabels[key];
                m_KeyLabel.font = m_Symbols;
            }
            else
            {
                m_KeyLabel.text = "Key." + key;
                m_KeyLabel.font = m_Text;
            }
        }
        void SetLabel( Gamepad gamepad , GamepadButton button )
        {
            // A DualShock pad gets its own label table, and every other gamepad shares the generic
            // one.
            Dictionary<GamepadButton, string> label = gamepad is DualShockGamepad ? InputHistory.DualshockLabels : InputHistory.GamepadLabels;

            if( label.ContainsKey( button ) )
            {
                m_JoyLabel.text = label[button];
                m_JoyLabel.font = m_Symbols;
            }
            else
            {
                m_JoyLabel.text = "Gamepad." + button;
                m_JoyLabel.font = m_Text;
            }
        }
        /// <summary>
        /// Overwrites every binding with the defaults and saves at once.
        /// </summary>
        public void ResetAll()
        {
            InputHistory.LoadDefaults();
            InputHistory.SaveConfig();
        }
        IEnumerator ListenForKey()
        {

            // Prompts the player to press a key for 10 seconds max.
            float time = 10;
            bool keyPressed;
            Key key = default;
            MouseButton mouse = default;
            // The button stays non-interactable for the whole listen, so a second click cannot
            // start another coroutine.
            m_KeyButton.interactable = false;
            // Polling starts only after four frames have passed since the button was activated.
            yield return null;
            yield return null;
            yield return null;
            yield return null;

            m_KeyLabel.font = m_Text;
            // Keys are polled before mouse buttons, and the key result is kept in keyPressed to
            // tell later which input ended the loop. The countdown uses unscaled time, so it runs
            // even when time scale is zero, and it is shown rounded up: 9.3 seconds left displays
            // "10".
            while( !(keyPressed = InputHistory.GetFirstKeyPress( out key )) && !InputHistory.GetFirstMousePress( out mouse ) && time > 0 )
            {
                time -= Time.unscaledDeltaTime;
                m_KeyLabel.text = Mathf.CeilToInt(time).ToString();
                yield return null;
            }

            // On timeout nothing changes: the label returns to the existing binding, and the
            // config is not saved.
            if( time <= 0 )
            {
                if( InputHistory.MouseControls.ContainsKey( m_Input ) )
                    SetLabel( InputHistory.MouseControls[m_Input] );
                else if( InputHistory.KeyControls.ContainsKey( m_Input ) )
                    SetLabel( InputHistory.KeyControls[m_Input] );
                m_KeyButton.interactable = true;
                m_KeyButton.Select();
                yield break;
            }

            // Both kinds of keyboard binding are removed, so after a rebind the action holds
            // exactly one of key or mouse.
            if( InputHistory.KeyControls.ContainsKey( m_Input ) )
                InputHistory.KeyControls.Remove( m_Input );
            if( InputHistory.MouseControls.ContainsKey( m_Input ) )
                InputHistory.MouseControls.Remove( m_Input );

            // A false keyPressed here means a mouse press ended the loop, because the timeout case
            // has already returned.
            if( keyPressed )
            {
                InputHistory.KeyControls[m_Input] = key;
                SetLabel( InputHistory.KeyControls[m_Input] );
            }
            else
            {
                InputHistory.MouseControls[m_Input] = mouse;
                SetLabel( InputHistory.MouseControls[m_Input] );
            }
            // After the new label is shown, the button stays disabled for 24 more frames before it
            // is re-enabled and selected again.
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            m_KeyButton.interactable = true;
            m_KeyButton.Select();

          
            // Saving happens only after a successful rebind.
            InputHistory.SaveConfig();

        }

        /// <summary>
        /// Same flow as ListenForKey for the gamepad binding: disable the button, wait four frames,
        /// count down ten unscaled seconds, then store the press and save it.
        /// </summary>
        IEnumerator ListenForJoy()
        {

            // Prompts the player to press a button for 10 seconds max.
            float time = 10;
            m_JoyButton.interactable = false;
            GamepadButton button;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            m_JoyLabel.font = m_Text;
            while( !InputHistory.GetFirstGamepadPress( out button ) && time > 0 )
            {
                time -= Time.unscaledDeltaTime;
                m_JoyLabel.text = Mathf.CeilToInt(time).ToString();
                yield return null;
            }

            if( time <= 0 )
            {
                // On timeout the label is rebuilt as plain "Gamepad." text rather than through
                // SetLabel, and it keeps the text font set before the countdown.
                if( InputHistory.JoyControls.ContainsKey( m_Input ) )
                {
                    m_JoyLabel.text = "Gamepad." + InputHistory.JoyControls[m_Input];
                }
                m_JoyButton.interactable = true;
                m_JoyButton.Select();
                yield break;
            }

            if( InputHistory.JoyControls.ContainsKey( m_Input ) )
                InputHistory.JoyControls.Remove( m_Input );
            InputHistory.JoyControls[m_Input] = button;
            // The current pad again decides between the DualShock and generic symbol tables.
            SetLabel( Gamepad.current,InputHistory.JoyControls[m_Input] );
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;

            m_JoyButton.interactable = true;
            m_JoyButton.Select();
            InputHistory.SaveConfig();

        }
    }

}
