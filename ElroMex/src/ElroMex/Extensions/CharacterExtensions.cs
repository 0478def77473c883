/*
 * Helpers for Character interaction cues and readiness. One sets a cue and yields frames until the
 * matching signal comes back, one tests that signal, and one checks the animator state against the
 * ready set.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace ElroMex.Extensions
{
    public static class CharacterExtensions
    {
        public static IEnumerator WaitForInteractSignal(this Character character, int signalID)
        {
            character.InteractCue = signalID;
            // The wait also ends once the character compares equal to null, such as after it is
            // destroyed.
            while (character != null && character.InteractSignal != signalID)
                yield return null;
        }

        public static bool IsInteractSignalValid(this Character character, int signalID)
        {
            return character != null && character.InteractSignal == signalID;
        }

        public static bool IsReady(this Character character)
        {
            return Character.State.Ready.Contains(character.CurrentAnimatorStateID());
        }
    }
}
