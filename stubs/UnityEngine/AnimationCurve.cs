// Stand-in for UnityEngine's Keyframe and AnimationCurve: linear interpolation only, no tangents.
using System.Linq;

namespace UnityEngine
{
	public struct Keyframe
	{
		public float time;
		public float value;

		public Keyframe(float time, float value)
		{
			this.time = time;
			this.value = value;
		}
	}

	public class AnimationCurve
	{
		Keyframe[] sorted;

		public AnimationCurve(params Keyframe[] keys)
		{
			this.keys = keys;
		}

		// Kept sorted by time; the getter hands out a copy, as Unity does.
		public Keyframe[] keys
		{
			get { return (Keyframe[])sorted.Clone(); }
			set
			{
				// OrderBy is stable, so keys with equal times keep their order.
				sorted = value == null ? new Keyframe[0] : value.OrderBy(k => k.time).ToArray();
			}
		}

		public float Evaluate(float time)
		{
			if (sorted.Length == 0)
			{
				return 0f;
			}
			if (time <= sorted[0].time)
			{
				return sorted[0].value;
			}
			Keyframe last = sorted[sorted.Length - 1];
			if (time >= last.time)
			{
				return last.value;
			}
			for (int i = 1; i < sorted.Length; i++)
			{
				Keyframe right = sorted[i];
				if (time <= right.time)
				{
					Keyframe left = sorted[i - 1];
					float span = right.time - left.time;
					if (span <= 0f)
					{
						return right.value;
					}
					return left.value + (right.value - left.value) * ((time - left.time) / span);
				}
			}
			return last.value;
		}
	}
}
