/*
 * Runs the between-levels menu. On enable, it sets the music parameter for being in a menu, grants
 * 12 progression points and fades its canvas group in. GotoNextLevel advances the stored scene
 * index and loads that scene asynchronously, holding back activation while a black overlay fades
 * in. It then saves PlayerPrefs, unloads the current scene, destroys every entity in the default
 * ECS world, lets the new scene activate and destroys the menu. The busy handle keeps a second
 * call from starting another transition.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ElroMex
{

    public class LevelUpMenu : MonoBehaviour
    {

        CanvasGroup m_Group;
        [SerializeField] Image m_BlackFade;
        Coroutine busy;

        void Awake()
        {
            m_Group = GetComponent<CanvasGroup>();
        }

        void OnEnable()
        {
            MusicManager.Parameters.InMenu = 2;
            // Points are added on every enable, so re-enabling the menu grants them again.
            ProgressionSelections.Points += 12;
            m_Group.alpha = 0;
            StartCoroutine( FadeIn() );
        }

        IEnumerator FadeIn()
        {
            float time = 0;
            while( time < 1 )
            {
                m_Group.alpha = time;
                // Alpha rises at twice the unscaled frame time, so the fade takes about half a
                // second even while the game is paused.
                time += Time.unscaledDeltaTime * 2;
                yield return null;
            }
            m_Group.alpha = 1;

        }

        public void GotoNextLevel()
        {
            if( busy == null )
                busy = StartCoroutine( FadeOut( SceneManager.LoadSceneAsync( ++ProgressionSelections.Scene ) ) );
        }
        IEnumerator FadeOut( AsyncOperation operation )
        {
            // A null load operation leaves nothing to wait for, so busy is cleared to allow
            // another attempt.
            if( operation == null )
            {
                busy = null;
                yield break;
            }
            float time = 0;
            // Activation is held back so the new scene cannot appear before the black fade has
            // covered the screen.
            operation.allowSceneActivation = false;
            while( time < 1 )
            {
                m_BlackFade.color = new Color( 0, 0, 0, time );
                time += Time.unscaledDeltaTime;
                yield return null;
            }
            PlayerPrefs.Save();
            m_BlackFade.color = new Color( 0, 0, 0, 1 );
            yield return null;
            SceneManager.UnloadSceneAsync( SceneManager.GetActiveScene() );
            yield return null;
            // Entities in the default world are not removed by unloading a scene, so all of them
            // are destroyed before the next scene activates; the Temp-allocated array is disposed
            // straight after.
            Unity.Entities.EntityManager manager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
            Unity.Collections.NativeArray<Unity.Entities.Entity> all = manager.GetAllEntities(Unity.Collections.Allocator.Temp);
            for( int i = 0; i < all.Length; ++i )
                manager.DestroyEntity( all[i] );
            all.Dispose();
            yield return null;
            operation.allowSceneActivation = true;
            yield return null;

            // The menu object is destroyed only after activation has been allowed.
            Destroy( gameObject );
            busy = null;

        }


    }

}
