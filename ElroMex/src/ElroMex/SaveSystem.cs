/*
 * Keeps one save record in memory and mirrors it as JSON to save.dat in the persistent data path.
 * The static constructor loads the file on first use of the class and writes a fresh record when
 * loading fails.
 */
using UnityEngine;
using System.IO;
namespace ElroMex
{
    public static class SaveSystem
    {
        public static SaveData          Data        { get { return m_Data; }}
        public static int[]             Skills      { get { return m_Data.SkillSelections; }}
        public static int               Scene       { get { return m_Data.Scene; }}
        public static bool              ContinueAvailable { get { return m_Data.CanContinueSave; } }
        static SaveData                 m_Data;

        static SaveSystem()
        {
            if(Load(out m_Data) == false)
            {
                Save(new SaveData()
                {
                    Scene = 8
                });
            }
        }
        public static void Save(SaveData data)
        {
            // The in-memory record changes even if the write that follows fails; that exception is
            // only logged.
            m_Data = data;
            try { File.WriteAllText($"{Application.persistentDataPath}/save.dat", JsonUtility.ToJson(m_Data, false)); }
            catch(System.Exception e) { Debug.LogException(e); }
        }
        public static void Save()
        {
            Save(m_Data);
        }
        public static bool Load(out SaveData data)
        {
            try
            {
                data = JsonUtility.FromJson<SaveData>(File.ReadAllText($"{Application.persistentDataPath}/save.dat"));
                return true;
            }
            catch(System.Exception e)   { Debug.LogException(e); }
            
            // On any read or parse error the caller gets default(SaveData) and false.
            data = default(SaveData);
            return false;
        }
        /// <summary>
        /// Writes default(SaveData) to disk and makes it the current record.
        /// </summary>
        public static void ClearData() { Save(default(SaveData)); }
    }
}
