/*
 * Gives the character's animator state names as integer hashes, built with Animator.StringToHash,
 * and groups them into arrays of related states: attacks, grappling, ready, hurt, knockback and
 * knocked-or-dead. It also declares a Minion record that ties a Character to an ID and a source
 * tag. CharacterStats holds nine Stat values: Init creates them and Dispose releases them. The
 * #define symbols apply only to this file in C#, so they affect only #if blocks here and not the
 * other partial parts of Character.
 */
#define IS_CLIENT_BUILD
#define IS_SERVER_BUILD

#define GM_DONT_BLOCK_THIS_ENTITY
#define FLIP_UI
#define USE_NEW_HURTBOX
#define USE_PARENT_VELOCITY

using System.Collections.Concurrent;
using System.Runtime;
using System.Runtime.CompilerServices;
using RGIZMOS;

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Unity.Entities;
using Unity.Entities.LowLevel;
using Unity.Entities.Serialization;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Profiling;
using Obi;

using FMOD;
using FMOD.Studio;
using BeardedManStudios;
using BeardedManStudios.Forge.Networking;
using BeardedManStudios.Forge.Networking.Frame;

using ProfilerPlayer;
using org.Shadow_Grove.WebhooksForDiscord.Scripts;
using ElroMex;
using ElroMex.NetworkWrappers;
using ElroMex.Interactables;

namespace ElroMex {
	/// <summary>	Character controller. </summary>
	public partial class Character : MonoBehaviour, UpdaterInterface, IInteractable {
		#region Transform and Control State
		/// <summary>	Character Complete State Map. </summary>
		public static class State {
			/// <summary>
			/// Each hash is computed once, when the static class is initialised, from the exact
			/// state name in the Animator. A state renamed in the Animator no longer matches its
			/// field, and the hash silently differs.
			/// </summary>
			public static readonly int BasicComboAttack1 = Animator.StringToHash("Basic Combo Attack 1");
			public static readonly int BasicComboAttack2 = Animator.StringToHash("Basic Combo Attack 2");
			public static readonly int BasicComboAttack3 = Animator.StringToHash("Basic Combo Attack 3");
			public static readonly int HeavyAttack0      = Animator.StringToHash("Heavy Attack 0");
			public static readonly int HeavyAttack1      = Animator.StringToHash("Heavy Attack 1");
			public static readonly int HeavyAttack2      = Animator.StringToHash("Heavy Attack 2");
			public static readonly int HeavyAttack3      = Animator.StringToHash("Heavy Attack 3");
			public static readonly int AerialAttack      = Animator.StringToHash("Aerial Attack");
			public static readonly int Grapple           = Animator.StringToHash("Grapple");
			public static readonly int GrappleAttack     = Animator.StringToHash("Grapple Attack");

			/// <summary>
			/// Static field initialisers run in textual order. This array, and every group below
			/// it, must stay below the fields it lists, or it would capture their default value of
			/// 0. It holds ten attack states.
			/// </summary>
			public static readonly int[] Attacking = new[] {
				BasicComboAttack1,
				BasicComboAttack2,
				BasicComboAttack3,
				HeavyAttack0,
				HeavyAttack1,
				HeavyAttack2,
				HeavyAttack3,
				AerialAttack,
				Grapple,
				GrappleAttack
			};

			/// <summary>
			/// Both entries also appear in Attacking, so a grapple state belongs to both groups.
			/// </summary>
			public static readonly int[] Grappling = new[] {
				Grapple,
				GrappleAttack
			};

			public static readonly int Idle               = Animator.StringToHash("Idle");
			public static readonly int Run                = Animator.StringToHash("Run");
			public static readonly int RunTransition      = Animator.StringToHash("RunToIdleTransition");
			public static readonly int Shuffle            = Animator.StringToHash("Shuffle");

			/// <summary>
			/// Groups four states. RunTransition hashes the name "RunToIdleTransition", not
			/// "RunTransition".
			/// </summary>
			public static readonly int[] Ready = new[] {
				Idle,
				Run,
				RunTransition,
				Shuffle
			};

			public static readonly int Stagger               = Animator.StringToHash("Stagger");
			/// <summary>
			/// This field is named Stun but hashes the state named "Long Stagger", so code that
			/// looks for that state must use Stun.
			/// </summary>
			public static readonly int Stun                  = Animator.StringToHash("Long Stagger");
			public static readonly int KnockbackStart        = Animator.StringToHash("Knockback Start");
			public static readonly int KnockbackLoop         = Animator.StringToHash("Knockback Loop");
			public static readonly int KnockbackLand         = Animator.StringToHash("Knockback Land");
			public static readonly int KnockbackBounce       = Animator.StringToHash("Knockback Bounce");
			public static readonly int KnockbackStartDead    = Animator.StringToHash("Knockback Start Dead");
			public static readonly int KnockbackLoopDead     = Animator.StringToHash("Knockback Loop Dead");
			public static readonly int KnockbackLandDead     = Animator.StringToHash("Knockback Land Dead");
			public static readonly int KnockbackBounceDead   = Animator.StringToHash("Knockback Bounce Dead");
			public static readonly int Recover                = Animator.StringToHash("Recover");
			/// <summary>
			/// Dead hashes the state named "Death".
			/// </summary>
			public static readonly int Dead                   = Animator.StringToHash("Death");
			/// <summary>
			/// Twelve entries: the eight knockback states, living and dead, plus Stagger, Stun,
			/// Recover and Dead.
			/// </summary>
			public static readonly int[] Hurt                 = new[]
			{
				Stagger,
				Stun,
				Recover,
				Dead,
				KnockbackStart,
				KnockbackLoop,
				KnockbackLand,
				KnockbackBounce,
				KnockbackStartDead,
				KnockbackLoopDead,
				KnockbackLandDead,
				KnockbackBounceDead
			};

			/// <summary>
			/// This is KnockedBack plus Dead. It leaves out Stagger, Stun and Recover, so a
			/// staggered character is in Hurt but not in this group.
			/// </summary>
			public static readonly int[] KnockedOrDead = new[]
			{
				KnockbackStart,
				KnockbackLoop,
				KnockbackLand,
				KnockbackBounce,
				KnockbackStartDead,
				KnockbackLoopDead,
				KnockbackLandDead,
				KnockbackBounceDead,
				Dead,
			};
			
			/// <summary>
			/// Holds the four knockback phases, start, loop, land and bounce, each in a living and
			/// a dead variant, for eight entries.
			/// </summary>
			public static readonly int[] KnockedBack = new[]
			{
				KnockbackStart,
				KnockbackLoop,
				KnockbackLand,
				KnockbackBounce,
				KnockbackStartDead,
				KnockbackLoopDead,
				KnockbackLandDead,
				KnockbackBounceDead
			};

			public static readonly int LedgeCatch         = Animator.StringToHash("Ledge Catch");
			public static readonly int LedgeClimb         = Animator.StringToHash("Ledge Climb");

			public static readonly int JumpStart          = Animator.StringToHash("Jump Start");
			public static readonly int JumpIdle           = Animator.StringToHash("Jump Idle");
			public static readonly int JumpFinish         = Animator.StringToHash("Jump Finish");

			public static readonly int GuardStart         = Animator.StringToHash("Guard Start");
			public static readonly int GuardIdle          = Animator.StringToHash("Guard Idle");
			public static readonly int GuardWalk          = Animator.StringToHash("Guard Walk");
			public static readonly int GuardHit           = Animator.StringToHash("Guard Hit");
			public static readonly int GuardEnd           = Animator.StringToHash("Guard End");

			public static readonly int Dodge              = Animator.StringToHash("Dodge");
			public static readonly int Slide              = Animator.StringToHash("Slide");

			public static readonly int Intro              = Animator.StringToHash("Intro");
			public static readonly int Outro              = Animator.StringToHash("Outro");
			/// <summary>
			/// The name has an underscore ("Outro_Complete"), unlike the space-separated names
			/// above, and must match the Animator as written.
			/// </summary>
			public static readonly int OutroComplete      = Animator.StringToHash("Outro_Complete");
			public static readonly int Interact           = Animator.StringToHash("Interact");
		}
		#endregion

		/// <summary>
		/// As a struct, a Minion is copied on assignment, so changing a field on a copy does not
		/// change the stored entry. The Character reference inside is still shared.
		/// </summary>
		public struct Minion {
			public int ID;
			public int SourceID;
			public SOURCE Source;
			public Character Character;
			public enum SOURCE { NONE, ABILITY, PASSIVE }
			/// <summary>
			/// When only a character and an ID are passed, SourceID is 0 and Source is NONE.
			/// </summary>
			public Minion(Character character, int id, int sourceID = 0, SOURCE source = SOURCE.NONE) {
				ID = id;
				SourceID = sourceID;
				Source = source;
				Character = character;
			}
		}

		/// <summary>
		/// A struct of Stat fields, so Init must run on the stored instance and not on a copy, or
		/// the stored fields stay unset.
		/// </summary>
		public struct CharacterStats {
			public Stat DefenseVsRanged;
			public Stat StalkSpeedBonus;
			public Stat DamageResistance;
			public Stat ForceResistance;
			public Stat AttackCleaveBonus;
			public Stat MovementSpeedBonus;
			public Stat AttackStrengthBonus;
			public Stat AttackKnockbackBonus;
			public Stat EnergyRegenerationBonus;

			/// <summary>
			/// Each Stat gets a mode, a base value and a float2 pair. The ADDITIVE stats here start
			/// at 1 and the SUM stats start at 0. In each pair, x is below y, for example (-1, 0.9)
			/// for DamageResistance.
			/// </summary>
			public void Init() {
				EnergyRegenerationBonus = new Stat(Stat.MODE.ADDITIVE, 1, new float2(-1, 2f));
				DamageResistance = new Stat(Stat.MODE.ADDITIVE, 1, new float2(-1f, 0.9f));
				ForceResistance = new Stat(Stat.MODE.ADDITIVE, 1, new float2(-2f, 2f));
				MovementSpeedBonus = new Stat(Stat.MODE.ADDITIVE, 1, new float2(0.25f, 1.5f));
				StalkSpeedBonus = new Stat(Stat.MODE.ADDITIVE, 1, new float2(0.25f, 4f));

				// AttackKnockbackBonus is the only ADDITIVE stat whose base value is 0 and not 1.
				AttackKnockbackBonus = new Stat(Stat.MODE.ADDITIVE, 0, new float2(0f, 10f));
				AttackCleaveBonus = new Stat(Stat.MODE.SUM, 0, new float2(0, 5));

				AttackStrengthBonus = new Stat(Stat.MODE.SUM, 0, new float2(-8, 8));
				DefenseVsRanged = new Stat(Stat.MODE.SUM, 0, new float2(0, 1));
			}

			/// <summary>
			/// Releases the same nine stats that Init creates. A Stat field added to the struct
			/// must be added both here and in Init.
			/// </summary>
			public void Dispose() {
				DefenseVsRanged.Dispose();
				StalkSpeedBonus.Dispose();
				ForceResistance.Dispose();
				DamageResistance.Dispose();
				AttackCleaveBonus.Dispose();
				MovementSpeedBonus.Dispose();
				AttackStrengthBonus.Dispose();
				AttackKnockbackBonus.Dispose();
				EnergyRegenerationBonus.Dispose();
			}
		}
	}
}
