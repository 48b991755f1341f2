/// <summary>
/// The pod scene's connection point, where each connected player has a PodClientState;
/// while there is one, the debug window offers ready buttons for the local player's state.
/// </summary>
public class PodConnectionListener : SingletonBehaviour<PodConnectionListener>
{
}
