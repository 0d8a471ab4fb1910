/*
 * Watches a trigger zone and, once an object has stayed inside long enough, hands it on through
 * MainController and destroys it. OnTriggerEnter records the object and a deadline, Update fires
 * when the deadline passes, and OnTriggerExit cancels the wait. A bowl reports PickedBowl; a candy
 * is sent on with SendCandy.
 */
using Boo.Lang;
using UnityEngine;

[System.Serializable]
public class playerwall : MonoBehaviour
{
	public NetworkPlayer player;

	public int side;

	public long collisionTimer;

	public GameObject other_collision;

	/// <summary>
	/// These lookup tables are indexed by the local player_number to pick the target side when a
	/// client forwards a candy.
	/// </summary>
	public List left = new List(new object[]
	{
		3,
		0,
		1,
		2
	});

	public List center = new List(new object[]
	{
		2,
		3,
		0,
		1
	});

	public List right = new List(new object[]
	{
		1,
		2,
		3,
		0
	});

	public void OnTriggerEnter(Collider other)
	{
		if (other.tag == "bowl")
		{
			// DateTime ticks are 100 ns, so a bowl must stay 0.75 s and anything else 0.1 s.
			collisionTimer = System.DateTime.Now.Ticks + 7500000;
		}
		else
		{
			collisionTimer = System.DateTime.Now.Ticks + 1000000;
		}
		other_collision = other.gameObject;
	}

	public void Update()
	{
		// This runs only while a deadline is set, the tracked object still exists, and the current
		// time is past the deadline.
		if (!((collisionTimer <= 0) | !other_collision) && collisionTimer < System.DateTime.Now.Ticks)
		{
			if (other_collision.tag == "bowl")
			{
				candy candy_component = (candy)other_collision.GetComponent("candy");
				Camera.main.GetComponent("MainController").SendMessage("PickedBowl", new Hash
				{
					{
						"side",
						side
					},
					{
						"color",
						candy_component.color
					}
				});
			}
			if (other_collision.tag == "candy")
			{
				candy candy_component = (candy)other_collision.GetComponent("candy");
				if (Network.isServer)
				{
					// The server always reports the candy as going to "center" on its own side.
					Camera.main.GetComponent("MainController").SendMessage("SendCandy", new Hash
					{
						{
							"side",
							side
						},
						{
							"direction",
							"center"
						},
						{
							"candy_info",
							candy_component.GetInfo()
						}
					});
				}
				else
				{
					MainController main = Camera.main.GetComponent("MainController") as MainController;
					object to = null;
					string direction = null;
					if (side == 0)
					{
						direction = "left";
						// For example, with side 0 and player_number 1, the direction is "left"
						// and the target is right[1], which is 2.
						to = right[main.player_number];
					}
					else if (side == 1)
					{
						direction = "center";
						to = center[main.player_number];
					}
					else if (side == 2)
					{
						direction = "right";
						to = left[main.player_number];
					}
					main.SendMessage("SendCandy", new Hash
					{
						{
							"side",
							to
						},
						{
							"direction",
							direction
						},
						{
							"candy_info",
							candy_component.GetInfo() + "#" + main.player_number
						}
					});
				}
			}
			// Destroying the object and clearing the state makes each entry trigger at most once.
			Object.Destroy(other_collision);
			collisionTimer = 0L;
			other_collision = null;
		}
	}

	public void OnTriggerExit(Collider other)
	{
		// Leaving before the deadline cancels the pending hand-off.
		collisionTimer = 0L;
		other_collision = null;
	}
}
