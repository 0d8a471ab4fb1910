/*
 * Holds a thrown object's shape, color, score and last throw momentum, and moves it under pointer
 * control. Grab lifts it under the pointer with gravity off, Move drags it, and Throw restores
 * gravity and applies an impulse. GetInfo packs the state into a string that other scripts pass
 * along.
 */
using Boo.Lang;
using Boo.Lang.Runtime;
using UnityEngine;

[System.Serializable]
public class candy : MonoBehaviour
{
	public int score;

	public string shape = string.Empty;

	public Color color;

	public Vector2 momentum;

	public void SetLook(List look)
	{
		// Element 1 of the look list is the color and element 0 is the shape; both are applied
		// here.
		renderer.material.SetColor("_Color", (Color)look[1]);
		color = (Color)look[1];
		shape = (string)RuntimeServices.Coerce(look[0], typeof(string));
	}

	public void Grab(Vector2 mouse_pos)
	{
		// Client-side grabs of a bowl are ignored; on the server a bowl's rotation is frozen
		// before it is held.
		if (shape == "bowl")
		{
			if (Network.isClient)
			{
				return;
			}
			rigidbody.constraints = RigidbodyConstraints.FreezeRotation;
		}
		// The object is held 3 units closer than the camera's height; Move uses 1 unit.
		Vector3 position = Camera.main.ScreenToWorldPoint(new Vector3(mouse_pos.x, mouse_pos.y, Camera.main.transform.position.y - 3f));
		transform.rigidbody.useGravity = false;
		transform.position = position;
	}

	public void Move(Vector2 screen_pos)
	{
		if (!(shape == "bowl") || !Network.isClient)
		{
			Vector3 position = Camera.main.ScreenToWorldPoint(new Vector3(screen_pos.x, screen_pos.y, Camera.main.transform.position.y - 1f));
			transform.position = position;
		}
	}

	public void Throw(Vector2 momentum)
	{
		this.momentum = momentum;
		transform.rigidbody.useGravity = true;
		// Both momentum axes are negated, and screen y drives world z.
		transform.rigidbody.AddForce(new Vector3(momentum.x * -1f, 0f, momentum.y * -1f), ForceMode.Impulse);
	}

	public string GetInfo()
	{
		// The result is shape#r#g#b#momentum.x#momentum.y.
		return new List(new object[]
		{
			shape,
			color.r,
			color.g,
			color.b,
			momentum.x,
			momentum.y
		}).Join("#");
	}
}
