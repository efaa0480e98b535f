using System.Linq;
using MelvoTec.Loggers;
using UnityEngine;

namespace MelvoTec.Functions;

public static class UtilFunctions
{
    /// <summary>
    /// The first loaded clip with this name, or null when none is loaded.
    /// </summary>
    public static AudioClip FindAudioClip(string name)
    {
        return Resources.FindObjectsOfTypeAll<AudioClip>()
            .FirstOrDefault(clip => clip != null && clip.name == name);
    }

    /// <summary>
    /// Plays a copy of the loaded object at this hierarchy path, such as
    /// "Root/Effect/Particles", at the position for the given seconds. Null when no such object is
    /// loaded.
    /// </summary>
    public static GameObject SpawnParticle(string path, Vector3 position, float seconds)
    {
        GameObject source = Resources.FindObjectsOfTypeAll<GameObject>()
            .FirstOrDefault(obj => obj != null && ParticleInspector.GetPath(obj.transform) == path);

        if (source == null)
        {
            Debug.LogWarning($"[MelvoTec] Particle not found: {path}");
            return null;
        }

        GameObject particle = Object.Instantiate(source);
        particle.transform.position = position;
        particle.SetActive(true);

        foreach (ParticleSystem system in particle.GetComponentsInChildren<ParticleSystem>(true))
        {
            system.Play();
        }

        Object.Destroy(particle, seconds);
        return particle;
    }
}
