/*
 * Splits the hex string held in the shared closure's ip_hex into two-character pieces and yields
 * them one at a time through a resettable enumerator. Each MoveNext takes the next start offset
 * and cuts the substring from that offset to two characters beyond it.
 */
using System.Collections;
using System.Collections.Generic;
using Boo.Lang;
using Boo.Lang.Runtime;
using UnityEngine;

public partial class MainController : MonoBehaviour
{
	internal sealed partial class HexOctets : GenericGenerator<string>
	{
		[System.Serializable]
		internal class Enumerator : IEnumerator<string>, System.IDisposable, System.ICloneable
		{
			private HexToIPClosure closure;

			private IEnumerator<int> indices;

			private string current;

			public Enumerator(HexToIPClosure closure)
			{
				this.closure = closure;
				Reset();
			}

			public virtual void Reset()
			{
				// Offsets 0, 2, 4 and 6 cover the first eight characters, so at most four pieces
				// come out; calling Reset restarts from offset 0.
				indices = Builtins.range(0, 8, 2).GetEnumerator();
			}

			object IEnumerator.Current
			{
				[DuckTyped]
				get
				{
					return current;
				}
			}

			public virtual string Current
			{
				get
				{
					return current;
				}
			}

			public virtual bool MoveNext()
			{
				if (indices.MoveNext())
				{
					int index = indices.Current;
					// For example, with ip_hex "0A0B0C0D" the successive values are "0A", "0B",
					// "0C" and "0D".
					current = RuntimeServices.Mid(closure.ip_hex, index, checked(index + 2));
					return true;
				}
				return false;
			}

			[DuckTyped]
			public virtual object Clone()
			{
				return MemberwiseClone();
			}

			public virtual void Dispose()
			{
				indices.Dispose();
			}
		}
	}
}
