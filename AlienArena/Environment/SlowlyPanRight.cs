using UnityEngine;

public class SlowlyPanRight : MonoBehaviour
{
    private Vector3 _StartPos;
    private float Speed = 4;

    // Start is called before the first frame update
    void Start()
    {
        _StartPos = this.transform.position;   
    }

    // Update is called once per frame
    void Update()
    {
        // Moves Speed units per second along local right; Speed has no floor, so below zero it
        // pans left.
        transform.position += transform.right * Time.deltaTime * Speed;

        if (Input.GetKeyDown(KeyCode.R))
        {
            // R resets only the position; the speed keeps its current value.
            transform.position = _StartPos;
        }

        if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
        {
            Speed -= 0.5f;
        }
        if (Input.GetKeyDown(KeyCode.Plus) || Input.GetKeyDown(KeyCode.KeypadPlus))
        {
            Speed += 0.5f;
        }
    }
}
