/*
 * Lets enemies that push their joystick hard sideways while holding an existing target
 * occasionally play a speech call and raise a sound notification. One cooldown is kept per team.
 * It falls by the frame time once per frame for any team with such an enemy, and it creeps back up
 * while it is below 2. When it reaches zero, a shared skip counter and a minimum horizontal travel
 * read from the History buffer thin out the calls further. A VoiceCooldown on the caller then
 * drops it from the query.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;
using ElroMex.Components;
using Unity.Mathematics;

namespace ElroMex
{
	[UpdateAfter(typeof(FollowTargetSystem))]
	class CallOutSystem : ComponentSystem
	{
		/// <summary>
		/// One slot per team, indexed by the team value cast to int, so team values must be 0 to 2.
		/// </summary>
		float[] m_CallCooldown;
		bool[] m_Cooled;

		int skip;

		protected override void OnCreate()
		{
			base.OnCreate();

			m_CallCooldown = new float[3];
			m_Cooled = new bool[3];

			for (int i = 0; i < m_CallCooldown.Length; i++)
			{
				m_CallCooldown[i] = 3f;
				m_Cooled[i] = false;
			}

			skip = 32;
		}

		protected override void OnUpdate()
		{
			var delta = Time.DeltaTime;

			if (delta == 0)
				return;

			// Cooldowns below 2 recover at a quarter of the frame time; at 0.02 s per frame that
			// is 0.005 per frame.
			for (int i = 0, c = m_CallCooldown.Length; i < c; i++)
			{
				if (m_CallCooldown[i] < 2f)
				{
					m_CallCooldown[i] += delta / 4f;
				}
			}

			// Cleared each frame so the first qualifying enemy of a team subtracts delta and later
			// enemies of that team reuse the already stored value.
			for (int i = 0, c = m_Cooled.Length; i < c; i++)
			{
				m_Cooled[i] = false;
			}
			Entities
				.WithAll<Enemy>()
				.WithNone<Dead,
						MinionData,
						Berserk,
						Terrified,
						VoiceCooldown>()
				.ForEach((
					Entity entity,
					Enemy enemy,
					ref Team teamData,
					ref JoystickData joystick,
					ref Components.Morale morale,
					ref Components.TargetData target) =>
				{
					var team = teamData.Value;

					if (math.abs(joystick.Value.x) > 0.75f && !enemy.Shuffle)
					{
						if (!EntityManager.Exists(target.Value))
							return;

						var characterID = EntityManager.HasComponent<DisguiseData>(target.Value) ? CharacterID.PRISONER : EntityManager.GetComponentData<CharacterData>(target.Value).id;

						var cdpos = m_Cooled[(int)team] ? m_CallCooldown[(int)team] : m_CallCooldown[(int)team] - delta;
						m_Cooled[(int)team] = true;


						if (cdpos <= 0)
						{
							// A single counter shared by all teams: calls go through only on the
							// hit that takes it to zero, after which it restarts at 1 to 31.
							if (--skip > 0)
								return;

							skip = UnityEngine.Random.Range(1, 32);

							var history = EntityManager.GetBuffer<History>(entity);
							// The enemy must have moved at least 6 units horizontally between the
							// first and last History entries.
							if (math.abs(history[0].Position.x - history[history.Length - 1].Position.x) < 6f)
								return;

							if (characterID == CharacterID.GUARD)
							{
								cdpos = UnityEngine.Random.Range(3f, 8f);
							}
							else
							{
								cdpos = UnityEngine.Random.Range(0.5f, 4f);
							}

							if (enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data
							{
								attached = true,
								eventName = characterID == CharacterID.GUARD ? "event:/NPC/Speech/In_Pursuit" : "event:/NPC/Speech/Monster_BattleScream",
								audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
								alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE,
								staticAlertRange = 10f,
								isSuspicious = true,
								willAlert = true
							}).isValid())
							{
								// Built only when the audio event instance is valid; the 1.5 s
								// CooldownData on the new entity sits alongside the notification.
								var notification = new SoundNotification
								{
									Owner = entity,
									Flags = SoundNotification.FLAGS.SUSPICIOUS | SoundNotification.FLAGS.ALERT,
									Range = 20f,
									Target = target,
									Team = team,
									LastKnownLocation = new LastKnownTargetLocationData
									{
										Location = EntityManager.GetComponentData<Location>(target.Value),
										Position = EntityManager.GetComponentData<Unity.Entities.Position>(target.Value).Value.xy
									}
								};

								var cool = PostUpdateCommands.CreateEntity();
								PostUpdateCommands.AddComponent(cool, notification);
								PostUpdateCommands.AddComponent(cool, new CooldownData(1.5f));

								PostUpdateCommands.AddComponent(entity, new VoiceCooldown { Value = UnityEngine.Random.Range(3f, 6f) });
							}
						}

						// This write is reached only when the skip or History checks did not
						// return early.
						m_CallCooldown[(int)team] = cdpos;
					}
				});
		}
	}
}
