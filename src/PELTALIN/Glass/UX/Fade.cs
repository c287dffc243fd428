/*
 * GameAction that feeds a 0..1 value to an update callback over _time seconds, after an optional
 * delay. Start runs on_start, subscribes Update to Env.me.OnUpdate and, when locking, adds to
 * ux.fading_count. Release removes both. In__ToBlack makes the value rise; any other direction
 * makes it fall.
 */
using System;
using PELTALIN.Glass.Globals;
using UnityEngine;

namespace PELTALIN.Glass.UX
{
	class Fade : GameAction
	{
		Action<float> _update;
		Action _before;
		Action _after;
		FadeDirection _direction;
		float _time;
		float _delay_started;
		float _started;
		float _delay;
		bool _inited;
		bool _locking;

		public Fade( float time, FadeDirection dir, Action<float> on_update, Action on_start = null, Action on_finish = null, float delay = 0f, bool locking = true ) 
		{
			_time = time;
			_direction = dir;
			_after = on_finish;
			_before = on_start;
			_update = on_update;
			_delay = delay;
			_locking = locking;
		}

		public override void Start( ) 
		{
			if ( _before != null ) 
			{
				_before( );
			}

			_delay_started = Time.time;

			Env.me.OnUpdate += Update;

			if ( _locking ) 
			{
				Env.me.ux.fading_count += 1;
			}
		}

		void Update( )
		{
			// _started stays 0 during the delay. The first delayed frame pushes the starting value
			// once, so the target begins in its initial state.
			if ( _started == 0 )
			{
				if ( Time.time - _delay_started >= _delay )
				{
					_started = Time.time;
				}
				else
				{
					if ( !_inited )
					{
						_update( _direction == FadeDirection.In__ToBlack ? 0 : 1 );
						_inited = true;
					}
					return;
				}
			}
			
			// Example: _time 2 and 0.5 s elapsed give current 0.25, so the value is 0.25 for
			// In__ToBlack and 0.75 otherwise.
			float current = Mathf.Clamp01( ( ( Time.time - _started ) / _time ) );
			float value = _direction == FadeDirection.In__ToBlack ? current : ( 1 - current );
			
			_update( value );
			
			// on_finish runs after the final value has been pushed and before Finish.
			if ( current >= 1 ) 
			{
				if ( _after != null ) 
				{
					_after( );
				}
				
				Finish( );
			}
		}

		protected override void Release( ) 
		{
			base.Release( );
			
			Env.me.OnUpdate -= Update;

			if ( _locking ) 
			{
				Env.me.ux.fading_count -= 1;
			}
		}
	}
}
