/*
 * Exposes the most recently awakened runner as a static Instance, so code without its own
 * MonoBehaviour can start coroutines through Run.
 */
using System.Collections;

using UnityEngine;

namespace MelvoTec.MonoBehaviours;

public class CatMembraneCoroutineRunner : MonoBehaviour
{
    public static CatMembraneCoroutineRunner Instance
    {
        get;
        private set;
    }

    private void Awake()
    {
        Instance = this;
    }

    public void Run(IEnumerator coroutine)
    {
        StartCoroutine(coroutine);
    }
}
