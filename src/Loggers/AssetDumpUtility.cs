/*
 * Writes a text dump into a folder under the BepInEx plugin path and logs the saved path; any
 * exception is caught and logged, so a failed dump never throws to its caller.
 */
using BepInEx;
using System;
using System.IO;
using UnityEngine;

namespace MelvoTec.Loggers;

public static class AssetDumpUtility
{
    public static void Save(
        string loggerName,
        string directoryName,
        string fileName,
        string content
    )
    {
        try
        {
            string directory = Path.Combine(
                Paths.PluginPath,
                directoryName
            );

            Directory.CreateDirectory(directory);

            string path = Path.Combine(
                directory,
                fileName
            );

            // This overwrites any earlier dump of the same name; CreateDirectory above does
            // nothing if the folder exists.
            File.WriteAllText(path, content);

            Debug.Log(
                $"[{loggerName}] Dump saved: {path}"
            );
        }
        catch (Exception e)
        {
            Debug.LogError(
                $"[{loggerName}] Dump failed:\n{e}"
            );
        }
    }
}
