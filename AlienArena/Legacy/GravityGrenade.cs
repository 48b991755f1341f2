using UnityEngine;

namespace Legacy
{
public class GravityGrenade : MonoBehaviour {

	private float timer;  //timer for the grenade
	private float pull;  //default force for grenade

	// Use this for initialization
	void Start () 
	{
		timer = 4;  //time limit is 4 seconds
		pull = 4;  //pulls objects toward it at a speed of 4
		}
	
	// Update is called once per frame
	void Update () 
	{
		timer -= Time.deltaTime;  //countdown

		if (timer <= 0) 			//when time ends, object is destroyed
			{
			Detonate ();

				}
			}
		

	void Detonate()
		{
		Collider[] EnablersEnemies = Physics.OverlapSphere(transform.position, 4);  //gets objects near object

		foreach(Collider i in EnablersEnemies)  //covers all affected objects
			{
			// Only colliders with a Rigidbody on the same object are pulled.
			Rigidbody n = i.GetComponent<Rigidbody>();   //grabs object rigid bodies
			if(n != null)  //if object has rigidbody
				{
					// Replaces velocity rather than adding force: every body within 4 units moves
					// at 4 toward the centre, and one exactly at the centre gets zero.
					n.velocity = (transform.position - i.transform.position).normalized * pull;  //pulls in object at power of prefab
			}
			}

		Destroy (gameObject);   //destroys effect
		}
	}
}
