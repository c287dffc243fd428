/*
 * Accumulates impulses that fade over time. Each force records how long it has run.
 * CalculateDecayedDelta advances every force, sums their curve-weighted vectors and drops the
 * expired ones. Vectors are scaled by the frame time when they are added.
 */
using UnityEngine;
using System.Collections.Generic;

namespace PELTALIN.Libraries
{
	[System.Serializable]
	public class Force
	{
		public float started;
		public float invested;
		public Vector3 vector;
		public bool finished;
	}

	public class ForceMomento
	{
		List<Force> _forces = new List<Force>();
		float _decay_time;
		float _decay_strength;
		AnimationCurve _decay_curve;

		public ForceMomento(float decay_time, float decay_strength, AnimationCurve decay_curve)
		{
			_decay_time = decay_time;
			_decay_strength = decay_strength;
			_decay_curve = decay_curve;
		}

		public void Clear()
		{
			_forces.Clear();
		}

		public void AddForce(Vector3 vector)
		{
			// At deltaTime 1/70 the factor is 1; at 35 fps the same call stores a vector twice as
			// large.
			vector *= Time.deltaTime * 70; 
			_forces.Add(new Force(){started = Time.time, vector = vector});
		}

		public void AddForcePush(Vector3 vector)
		{
			vector *= Time.deltaTime * 70;

			// Six forces are pre-aged from 0.5 to 0 seconds, with weights 0.05, 0.25, 0.5, 1, 0.5
			// and 0.25, so their decay phases are staggered. Decay reads invested, not started.
			_forces.Add(new Force(){started = Time.time - 0.5f, vector = vector * 0.05f, invested = 0.5f});
			_forces.Add(new Force(){started = Time.time - 0.4f, vector = vector * 0.25f, invested = 0.4f});
			_forces.Add(new Force(){started = Time.time - 0.3f, vector = vector * 0.5f, invested = 0.3f});
			_forces.Add(new Force(){started = Time.time - 0.2f, vector = vector, invested = 0.2f});
			_forces.Add(new Force(){started = Time.time - 0.1f, vector = vector * 0.5f, invested = 0.1f});
			_forces.Add(new Force(){started = Time.time, vector = vector * 0.25f, invested = 0f});
		}

		public override string ToString()
		{
			return string.Format("fc={0} lp={1}", _forces.Count, _last_frc_power);
		}

		float _last_frc_power;
		public Vector3 CalculateDecayedDelta(float deltaTime)
		{
			if (_forces.Count == 0)
				return Vector3.zero;

			Vector3 summ = Vector3.zero;

			foreach (Force f in _forces)
			{
				f.invested += deltaTime;

				// With decay_time 2 and invested 0.5, time_norm is 0.25 and the curve is sampled
				// there. At invested 2 the force adds nothing and is marked finished.
				float time_norm_unc = f.invested / _decay_time;
				float time_norm = Mathf.Clamp01(time_norm_unc);

				if (time_norm < 1f)
				{
					summ += f.vector * Mathf.Abs(_decay_curve.Evaluate(time_norm)) * _decay_strength;
				}
				if (time_norm_unc >= 1f)
				{
					f.finished = true;
				}
			}

			// Expired forces are removed after the loop, because the list cannot change inside the
			// foreach.
			_forces.RemoveAll(i => i.finished);

			return summ;
		}
	}
}
