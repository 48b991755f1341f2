using Networking;

/// <summary>
/// Something that can die. Kill() makes it die once on every peer; subclasses say what dying does in Die().
/// </summary>
public class Killable : NetworkedComponent
{
    bool _dead;

    public virtual void Die()
    {
    }

    public void Kill()
    {
        if (_dead)
        {
            return;
        }

        RemoteKill();

        if (NetworkManager.Instance && NetworkManager.Instance.Peer != null)
        {
            SendRPC("_Kill");
        }
    }

    // Protected so that the RPC registers on subclasses too
    [ObjectRPC("_Kill")]
    protected void RemoteKill()
    {
        if (!_dead)
        {
            _dead = true;
            Die();
        }
    }
}
