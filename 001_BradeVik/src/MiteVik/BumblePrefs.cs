using System.Collections.Generic;
using UnityEngine;

using MiteVik;

namespace MiteVik
{
    /// <summary>
    /// <para>Wrapper for PlayerPrefs</para>
    /// <para>Set, Get, Delete, DeleteAll, and Save keys to PlayerPrefs.</para>
    /// <para>Cached strings to prevent overhead of repeatedly accessing data stored to disk.</para>
    /// <para>You may need to gut parts of this file depending on what your implementation is.</para>
    /// <para>Also supports int and float.</para>
    /// </summary>
    public static class BumblePrefs
    {
        #region VARIABLES

        /// <summary>
        /// Separate caches per value type; a key cached in one of them does not show up in the
        /// others.
        /// </summary>
        private static Dictionary<string, string> _stringDictionary = new Dictionary<string, string>();
        private static Dictionary<string, int> _intDictionary = new Dictionary<string, int>();
        private static Dictionary<string, float> _floatDictionary = new Dictionary<string, float>();

        #endregion

        #region GENERAL METHODS

        /// <summary>
        /// <para>This PlayerPrefs key exist?</para>
        /// </summary>
        public static bool HasKey(string key)
        {
            // Checks only keys already cached in memory, not PlayerPrefs, so a key saved in an
            // earlier session reads false until it has been read or set.
            return _stringDictionary.ContainsKey(key) || _intDictionary.ContainsKey(key) || _floatDictionary.ContainsKey(key);
        }

        /// <summary>
        /// <para>Writes the PlayerPrefs to disk.</para>
        /// </summary>
        public static void Save()
        {
            PlayerPrefs.Save();
        }

        #endregion

        #region STRING METHODS

        /// <summary>
        /// <para>Returns the string this key represents.</para>
        /// <para>Returns the string in the dictionary if it exists.</para>..
        /// <para>Otherwise it caches it.</para>
        /// </summary>
        public static string GetString(string key, string defaultValue = null)
        {
            // Return the cached key if it exists.
            if (_stringDictionary.ContainsKey(key))
            {
                // Once cached, the value is returned even when a different defaultValue is given.
                return _stringDictionary[key];
            }

            // Get the key.
            string value = PlayerPrefs.GetString(key, defaultValue);

            // Cache the string.
            _stringDictionary.Add(key, value);

            // Return the new value.
            return value;
        }

        /// <summary>
        /// <para>Assigns a new string value to a PlayerPrefs key.</para>
        /// </summary>
        public static bool SetString(string key, string value)
        {
            // PlayerPrefs is written only when the value changes; the return value tells whether a
            // write took place. PlayerPrefs.Save is never called here.
            if (_stringDictionary.ContainsKey(key))
            {
                if (_stringDictionary[key] != value)
                {
                    _stringDictionary[key] = value;

                    PlayerPrefs.SetString(key, value);

                    return true;
                }
            }
            else
            {
                _stringDictionary.Add(key, value);

                PlayerPrefs.SetString(key, value);

                return true;
            }

            return false;
        }

        #endregion

        #region INT METHODS

        /// <summary>
        /// <para>Returns the integer that this key represents.</para>
        /// <para>Caches it if it has not been in the dictionary already.</para>
        /// </summary>
        public static int GetInt(string key, int defaultValue = 0)
        {
            // Return the cached key if it exists
            if (_intDictionary.ContainsKey(key))
            {
                return _intDictionary[key];
            }

            // Get the key
            int value = PlayerPrefs.GetInt(key, defaultValue);

            // Cache the value
            _intDictionary.Add(key, value);

            // Return the new value
            return value;
        }

        /// <summary>
        /// <para>Assigns the integer value to the PlayerPref key.</para>
        /// </summary>
        public static bool SetInt(string key, int value)
        {
            // Like SetString: returns false and skips the write when the cached value is the same.
            if (_intDictionary.ContainsKey(key))
            {
                if (_intDictionary[key] != value)
                {
                    _intDictionary[key] = value;

                    PlayerPrefs.SetInt(key, value);

                    return true;
                }
            }
            else
            {
                _intDictionary.Add(key, value);

                PlayerPrefs.SetInt(key, value);

                return true;
            }

            return false;
        }

        #endregion

        #region FLOAT METHODS 

        /// <summary>
        /// <para>Returns the float that this key represents.</para>
        /// <para>Caches it if it has not been in the dictionary already.</para>
        /// </summary>
        public static float GetFloat(string key, float defaultValue = 0f)
        {
            // Return the cached key if it exists
            if (_floatDictionary.ContainsKey(key))
            {
                return _floatDictionary[key];
            }

            // Get the key
            float value = PlayerPrefs.GetFloat(key, defaultValue);

            // Cache the value
            _floatDictionary.Add(key, value);

            // Return the new value
            return value;
        }

        /// <summary>
        /// <para>Sets the float that this key represents.</para>
        /// </summary>
        public static bool SetFloat(string key, float value)
        {
            if (_floatDictionary.ContainsKey(key))
            {
                // Exact float comparison, so any change, however small, causes a write.
                if (_floatDictionary[key] != value)
                {
                    _floatDictionary[key] = value;

                    PlayerPrefs.SetFloat(key, value);

                    return true;
                }
            }
            else
            {
                _floatDictionary.Add(key, value);

                PlayerPrefs.SetFloat(key, value);

                return true;
            }

            return false;
        }

        #endregion

        #region BOOL METHODS

        /// <summary>
        /// Retrieves the bool key assigned to the given PlayerPrefs key. False if it does not exist.
        /// Appends to key "Bool" for saved cache purposes.
        /// </summary>
        public static bool GetBool(string key, bool defaultValue = false)
        {
            // The "Bool" suffix keeps bool keys apart from int keys of the same name; e.g. "Sound"
            // is stored as the int key "SoundBool".
            key = key + "Bool";
            // Any stored value other than 1 reads as false.
            return GetInt(key, defaultValue ? 1 : 0) == 1;
        }

        /// <summary>
        /// Assigns a bool value to the given key.
        /// Appends to key "Bool" for saved cache purposes.
        /// </summary>
        public static bool SetBool(string key, bool value)
        {
            key = key + "Bool";
            return SetInt(key, value ? 1 : 0);
        }

        #endregion
    }
}
