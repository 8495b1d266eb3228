// Stand-in for the game's flight scene (Assets.Scripts.Flight.FlightSceneScript), which can't
// be had here: it exists while a flight is loaded.
namespace Assets.Scripts.Flight;

using UnityEngine;

public class FlightSceneScript : MonoBehaviour
{
    public static FlightSceneScript Instance { get; private set; }

    private void Awake() => Instance = this;
}
