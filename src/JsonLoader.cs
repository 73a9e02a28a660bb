/*
 * Loads translation JSON files from a folder under the BepInEx config path into
 * BrivovelTranslator.translations, keyed by file name, and records that folder as defaultPath.
 * loadJson runs the load first and then sets the path. createDefaultPath creates the folder if it
 * is missing and sets the same path without loading anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using LitJson;
using UnityEngine;

namespace PlayerColors
{
    public class JsonLoader
    {
        private const string LegacyTranslationFolder =
            "BralaTor-translation";

        public string defaultPath = string.Empty;

        public void loadJson()
        {
            LoadTranslations();
            justDefaultPath();
        }

        public void justDefaultPath()
        {
            defaultPath = Path.Combine(Paths.ConfigPath, "BralaTor-translation/");
        }

        public void createDefaultPath()
        {
            string path;
            path = Path.Combine(Paths.ConfigPath, "BralaTor-translation/");
            if (!Directory.Exists(path))
            {
                CreateFolder(path);
            }
            defaultPath = path;
        }


        /// <summary>
        /// Failures are logged and swallowed, so callers carry on even when the folder could not be
        /// created.
        /// </summary>
        private static void CreateFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log($"BralaTor: Folder created successfully: {path}");
            }
            catch (Exception ex)
            {
                Debug.LogError($"BralaTor: Error creating folder: {ex.Message}");
            }
        }

        private void LoadTranslations()
        {
            string path = Path.Combine(Paths.ConfigPath, "BralaTor-translation/");
            if (!Directory.Exists(path))
            {
                CreateFolder(path);
            }

            // Only top-level *.json files are read. When there are none, the
            // LegacyTranslationFolder path is searched instead.
            var files = Directory.GetFiles(path, "*.json");

            if (files.Length == 0)
            {
                string legacyPath = Path.Combine(Paths.ConfigPath, LegacyTranslationFolder + "/");
                if (Directory.Exists(legacyPath))
                    files = Directory.GetFiles(legacyPath, "*.json");
            }

            int loadedFileCount = 0;
            foreach (var file in files)
            {
                // The language key is the file name without its extension, so German.json becomes
                // "German". Reloading replaces that language's table and leaves other languages in
                // place.
                string fileName = Path.GetFileNameWithoutExtension(file);
                string fileContent = File.ReadAllText(file);

                // Parsing is not inside a try block, so a malformed file throws out of
                // LoadTranslations and the files after it are not read.
                JsonData jsonData = JsonMapper.ToObject(fileContent);

                var dictionary = new Dictionary<string, string>();
                foreach (string key in jsonData.Keys)
                {
                    // Only top-level keys are copied, and each value is stored as its ToString
                    // text.
                    dictionary[key] = jsonData[key].ToString();
                }

                BrivovelTranslator.translations[fileName] = dictionary;

                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log($"BralaTor: Json Files Language: {fileName}");

                loadedFileCount++;
            }

            if (Launch.DebugDiagnosticsEnabled)
                Debug.Log($"BralaTor: Translation JsonFiles Loaded: {loadedFileCount}");
        }
    }
}
