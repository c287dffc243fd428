/*
 * Runs the lobby screen. It tracks which puzzle card has focus, and on each intro, country roll or
 * completion it refreshes the globe, ribbon, clock images, stat texts and background tint. Focus
 * is held in two fields: the settled puzzle and the one a transition is heading to. A country roll
 * sets the target at once, and the background tween's callback later makes it current. Completions
 * that arrive while the lobby screen is inactive are stored in two flags and replayed by the next
 * intro. Clock textures come either from assets already attached to the entry or from an
 * asynchronous resource load, chosen by App.AsyncAssets.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PELTALIN.Glass.VFX;
using PELTALIN.Glass.UX;
using PELTALIN.Glass.Puzzle;
using System.Linq;
using PELTALIN.Glass.Globals;

namespace PELTALIN.Glass.Meta
{
	public class LobbyHandler : MonoBehaviour
	{
		private const float GRAY_ALPHA = 0.7f;
		private const float CLOCK_43_SCALE = 0.95f;
		private const float CLOCK_32_SCALE = 0.98f;
		private const float CLOCK_1610_SCALE = 0.97f;
		private const bool USE_GRAY_GRADIENTS = false;

		public GlobeHandler globe;
		public RibbonHandler ribbon;
		public RawImage clock_glass;
		public RawImage clock_blank;
		public RawImage clock_overlay;
		public GameObject dlc_plate;
		public TextMeshProUGUI dlc_text;
		public TextMeshProUGUI clock_name;
		public TextMeshProUGUI clock_description;
		public TextMeshProUGUI clock_riddle;
		public TextMeshProUGUI stat_fragments;
		public TextMeshProUGUI stat_time_normal_val;
		public TextMeshProUGUI stat_time_normal_sub;
		public TextMeshProUGUI stat_time_nightmare_val;
		public TextMeshProUGUI stat_time_nightmare_sub;
		/// <summary>
		/// Stat colors are captured from the time labels' starting colors. A value still equal to
		/// default(Color) means they have not been captured yet.
		/// </summary>
		Color stat_sub_normal;
		Color stat_sub_hidden;
		Color stat_val_normal;
		Color stat_val_hidden;
		public GameObject reward_plate;
		public TextMeshProUGUI reward_counter;
		public GameObject reward_keys;
		public GameObject reward_shards;
		public GameObject clock_desc_group;
		public GameObject clock_stats_group;
		public GameObject clock_riddle_group;
	    public PELTALIN.Glass.UX.Button btn_zoom;
		public PELTALIN.Glass.UX.Button btn_text;
		public RectTransform clock_block;
		public RectTransform stats_block;
		public float stats_block_origin_scale;
		public PostFxTween tween_temp;
		public TextMeshProUGUI progress_indicator;
		public TextMeshProUGUI progress_indicator_pcnt;
		public PELTALIN.Glass.UX.Button btn_play;
		public GameObject invitation_panel;
		public RawImage title_plate;

		/// <summary>
		/// current_puzzle is the settled focus. transition_target is where a roll is heading, and
		/// it is null once the roll's tween finishes.
		/// </summary>
		PuzzleCard current_puzzle;
		PuzzleCard transition_target;

		public GameObject[] TemplatesToDestroy;
		public GameObject tickets_btn;
		public GameObject options_btn;

		/// <summary>
		/// These are set when a first completion happens while the lobby screen is inactive, and
		/// they are consumed by AnimateIntro.
		/// </summary>
		bool _animate_completion_while_intro = false;
		bool _animate_finito_while_intro = false;

		/// <summary>
		/// Set to true for the whole completion animation and cleared in the globe bulb callback.
		/// </summary>
		public static bool disabled = false;

		/// <summary>
		/// When true, completed cards show the description and glass image. When false, they show
		/// stats, riddle and the key image.
		/// </summary>
		bool mode_solution = true;

		public float ticks_scale = 8f;
		readonly UIAdapter.Pair _ticks = new UIAdapter.Pair();

		void Awake()
		{
			// Caches the starting scale so each puzzle's stats_scale multiplies from it rather
			// than compounding on the previous puzzle.
			stats_block_origin_scale = stats_block.localScale.x;
			
			if (tickets_btn != null)
				tickets_btn.SetActive(false);
			if (options_btn != null)
				options_btn.SetActive(true);

			if(stat_val_normal == default(Color))
				SetupStatColors();
		}

		void SetupStatColors()
		{
			// Normal colors come from the normal-time labels and hidden colors from the nightmare
			// labels, so both must start in those states in the scene.
			stat_val_normal = stat_time_normal_val.color;
			stat_val_hidden = stat_time_nightmare_val.color;
			stat_sub_normal = stat_time_normal_sub.color;
			stat_sub_hidden = stat_time_nightmare_sub.color;
		}

		public void SpawnLobbyThings()
		{
			// Removes the scene templates before the ribbon and globe spawn their real items.
			foreach(var template in TemplatesToDestroy)
				Destroy(template);
			ribbon.SpawnAlreadyCompletedCards();

			UpdateInvitationPanelInstantly();

			globe.SpawnBulbs();
		}

		void UpdateInvitationPanelInstantly()
		{
			// The panel shows while at most four puzzles are completed. With 4 completed it stays
			// visible, and with 5 it hides.
			int CARS_COMPLETED_FOR_SHOW = 4;
			invitation_panel.SetActive(Env.me.meta.GetPuzzles().Count(i => i.completed > 0) <= CARS_COMPLETED_FOR_SHOW);

		}
		
		public void CompleteCardAnimated(PuzzleCard card, bool game_complete)
		{
			Env.me.ux.entry_handler.UpdateContent();
			UpdateInvitationPanelInstantly();
			ribbon.SetupScrollerForCompletion();

			// Only the first completion plays the animation. Later completions stop after the
			// refreshes above.
			if (card.completed == 1) // first completion
			{
				if (Env.me.ux.lobby_screen.activeSelf)
				{
				
					AnimatePuzzleComplete(game_complete);
				}
				else
				{
					// Defers the animation until AnimateIntro runs with the lobby visible.
					_animate_completion_while_intro = true;
					_animate_finito_while_intro = game_complete;
				}
			}

		}

		public void CompleteCardInstantly(PuzzleCard card)
		{
			ribbon.AddCardInstantly(card, true);

			UpdateInvitationPanelInstantly();

			globe.UpdateAllBulbsInstantly();
			globe.UpdateAllRoadsInstantly();
			UpdateClockInstantly(card);
			UpdateProgressIndicatorInstantly();

			globe.UpdateAllBulbsInstantly();
			globe.UpdateAllRoadsInstantly();
		}

		void UpdateBackgroundColor()
		{
			if (current_puzzle == null)
				return;
			var setup = Cfg.me.FindPuzzle(current_puzzle.puzzle_name);

			// Force applies the color without animating, unlike the Tween used by
			// AnimateCountryRoll.
			tween_temp.Force(setup.color_key, setup.color);
		}

		public void AnimateIntro(PuzzleCard card, bool initial)
		{
			// Setting both fields to the card leaves no transition pending.
			current_puzzle = card;
			transition_target = card;

			UpdateBackgroundColor();

			string tag = Cfg.me.FindPuzzle(card.puzzle_name).country_tag;

			globe.AnimateIntro(tag, _animate_completion_while_intro);

			UpdateInvitationPanelInstantly();
			if (initial)
				UpdateClockInstantly(card, true);

			// A deferred completion plays after one second. Its flag is cleared now, while the
			// game-complete flag is cleared only after the animation has been started.
			if (_animate_completion_while_intro)
			{
				new ActionSequence(
					new ActionDelay(1.0f),
					new ActionCall(() => AnimatePuzzleComplete(_animate_finito_while_intro)),
					new ActionCall(() => _animate_finito_while_intro = false)
				).Start();
				_animate_completion_while_intro = false;
			}
			else
			{
				// This is the ordinary intro, a straight refresh of the ribbon and panels for the
				// card.
				ribbon.AnimateIntro(tag);
				ribbon.UpdateFocusedCardInstantly();
				UpdateGradientInstantly(card);
				UpdateStatsInstantly(card);
				UpdateDescriptionInstantly(card);
				UpdateProgressIndicatorInstantly();

			}
		}

		/// <summary>
		/// Runs four timed tracks in parallel: the ribbon adds the card at 0s, the globe bulb
		/// starts at 0.35s, the progress text updates at 1s, and stats and clock refresh at 1.8s.
		/// disabled stays true until the bulb animation's callback. That callback also fades to the
		/// final intermission when the whole game is complete.
		/// </summary>
		void AnimatePuzzleComplete(bool game_complete)
		{
			mode_solution = true;

			string country_tag = Cfg.me.FindPuzzle(current_puzzle.puzzle_name).country_tag;
			Env.me.sounds.PlaySound("puzzle_complete_on_map");

			disabled = true;
			new ActionSequence(
				new ActionAccord(
					new ActionSequence(
						new ActionDelay(0f),
						new ActionCall(() => ribbon.AddCardAnimated(current_puzzle))										
					),
					new ActionSequence(
						new ActionDelay(1.8f),
						new ActionCall(() =>
							{
								UpdateStatsInstantly(current_puzzle);
								UpdateClockInstantly(current_puzzle);
							})			
					),
					new ActionSequence(
						new ActionDelay(0.35f), 
						new ActionCall(() => globe.AnimateBulbComplete(country_tag, () => 
							{ 
								if (game_complete) 
									Env.me.ux.fade_from_lobby_to_finito(Env.me.meta.Intermission_Final());
								disabled = false; 
							}))),
					new ActionSequence(
						new ActionDelay(1f),
						new ActionCall(() => UpdateProgressIndicatorInstantly()))	
				)
			).Start();
		}

		public void AnimateCountryRoll(string country_tag)
		{
			// Both lookups run before the early return, so prev_puzzle must be set, meaning an
			// intro has run.
			var prev_puzzle = current_puzzle;
			var next_puzzle = Env.me.meta.FindPuzzleByCountry(country_tag);
			var prev_setup = Cfg.me.FindPuzzle(prev_puzzle.puzzle_name);
			var next_setup = Cfg.me.FindPuzzle(next_puzzle.puzzle_name);

			// Rolling again to the country already being targeted does nothing.
			if (next_puzzle == transition_target)
				return;

			transition_target = next_puzzle;

			globe.AnimateRollToCountry(country_tag);
			ribbon.AnimateCardFocus(country_tag);
			// current_puzzle only becomes the new card when the background tween ends. Until then
			// GetFocusedPuzzle returns it through transition_target.
			tween_temp.Tween(next_setup.color_key, next_setup.color, "Up", () => { current_puzzle = transition_target; transition_target = null; });
			UpdateClockInstantly(next_puzzle);
			UpdateStatsInstantly(next_puzzle);
		}

		private void UpdateExtpanelContent(PuzzleEntrySetup entry)
		{
			bool visible = ExtPanelVisible(entry);
			dlc_plate.SetActive(visible);
			// The name is looked up even when the plate is hidden, so Env.DLCs_names needs an
			// entry at index 0 too.
			dlc_text.text = Env.DLCs_names[entry.dlc].ToUpper();
		}

		private bool ExtPanelVisible(PuzzleEntrySetup entry)
		{
			return entry.dlc > 0;
		}

		public void AnimateEnterPuzzle()
		{
			globe.AnimateEnterCountry();
		}

		void UpdateStatsInstantly(PuzzleCard card)
		{
			int diff = Env.me.meta.FindPuzzleByCard(card).__difficulty;
			btn_text.SetEnable(card.completed > 0);
			btn_zoom.SetEnable(card.completed > 0);

			// Despite the name, this ends up true when play is allowed: the badge is not Locked
			// and, for DLC puzzles, the DLC is installed.
			bool locked = Env.me.meta.ResolveBadgeStatusForPuzzle(card.puzzle_name) != MetaHandler.BadgeStatus.Locked;

			if (card.Setup().dlc > 0)
				locked = locked && Env.me.IsDlcInstalled(card.Setup().dlc);

			btn_play.SetEnable(locked);
			// A completed card in solution mode shows the description. Otherwise stats and riddle
			// show.
			clock_desc_group.gameObject.SetActive(card.completed > 0 && mode_solution);
			clock_stats_group.gameObject.SetActive(card.completed == 0 || !mode_solution);
			clock_riddle_group.gameObject.SetActive(card.completed == 0 || !mode_solution);

			var setup = Cfg.me.FindPuzzle(card.puzzle_name);

			string s = string.Empty;

			// Shows "12" before any fragments are placed at the card's difficulty, and "5/12" with
			// the placed count highlighted afterwards.
			if (card.completed == 0 || card.last_sticked[card.diff].Count == 0)
				s += setup.frags_count;
			else
				s += "<color=#FEB54F>" + card.last_sticked[card.diff].Count + "</color>/" + setup.frags_count;

			stat_fragments.text = s;

			if (stat_val_normal == default(Color))
				SetupStatColors();

			// The key reward is the number of countries that require this one. A country may give
			// keys or shards but not both, and otherwise this throws.
			var country_setup = Cfg.me.countries.Where(i => i.required == card.Country().country_tag);
			int country_keys = country_setup.Count();
			int country_shards = card.Country().reward_shards_count;

			if (country_keys != 0 && country_shards != 0)
				throw new Exception("Invalid setup for " + card.puzzle_name);

			reward_keys.SetActive(country_keys > 0);
			reward_shards.SetActive(country_shards > 0);
			reward_counter.text = (country_keys + country_shards).ToString();
			// The master country never shows the reward plate, and neither does a country with a
			// zero total.
			reward_plate.SetActive(card.Country().country_tag != MetaHandler.MASTER_COUNTRY_NAME && (country_keys + country_shards) > 0);

			// Without a normal-mode completion the time shows "--:--" in the hidden colors. The
			// nightmare block below follows the same rule.
			if (card.completed_normal > 0)
			{
				s = Localization.me.FormatSpan(card.record_sec[Diff.Normal]);

				stat_time_normal_val.text = s;
				stat_time_normal_val.color = stat_val_normal;
				stat_time_normal_sub.color = stat_sub_normal;
			}
			else
			{
				s = "--:--";

				stat_time_normal_val.text = s;
				stat_time_normal_val.color = stat_val_hidden;
				stat_time_normal_sub.color = stat_sub_hidden;
			}

			if (card.completed_nightmare > 0)
			{
				s = Localization.me.FormatSpan(card.record_sec[Diff.Nightmare]);

				stat_time_nightmare_val.text = s;
				stat_time_nightmare_val.color = stat_val_normal;
				stat_time_nightmare_sub.color = stat_sub_normal;
			}
			else
			{
				s = "--:--";

				stat_time_nightmare_val.text = s;
				stat_time_nightmare_val.color = stat_val_hidden;
				stat_time_nightmare_sub.color = stat_sub_hidden;
			}

			stats_block.localScale = Vector3.one * stats_block_origin_scale * setup.stats_scale;

			UpdateClockName(setup);
			UpdateExtpanelContent(setup);
		}

		void UpdateClockName(PuzzleEntrySetup entry)
		{
			string name = Localization.me.Localize("STR_" + entry.puzzle_name);
			// A localized name starting with '?' is replaced by a fixed title.
			if (name.StartsWith("?"))
				name = "Untitled Puzzle";

			clock_name.text = CountryHandler.CapSentence(name);
			clock_name.color = Env.me.lobby.CalcCaptionColor(entry.color);

			string desc = Localization.me.Localize("STR_" + entry.puzzle_name + "_DESC");
			desc = '"' + desc + '"';
			// DLC 1 and 2 puzzles get a gray name prefix before the quoted description.
			if (entry.dlc == 1 || entry.dlc == 2)
				desc = "<color=#d7d6d1>" + Localization.me.Localize("STR_" + entry.puzzle_name + "_NAME") + "</color>: " + desc;
			clock_description.text = desc;

			// "{0}" in the riddle is replaced by the localized puzzle name.
			string riddle = Localization.me.Localize("STR_" + entry.puzzle_name + "_RIDDLE").Replace("{0}", Localization.me.Localize("STR_" + entry.puzzle_name));
			riddle = '"' + riddle + '"';
			clock_riddle.text = riddle;

			clock_description.color = CalcDescriptionColor(entry.color);
		}

		/// <summary>
		/// Keeps the hue and fixes saturation and value at 0.5, so pure red (1,0,0) becomes
		/// (0.5,0.25,0.25).
		/// </summary>
		public Color CalcCaptionColor(Color puzzle_color)
		{
			float h, s, v;
			Color.RGBToHSV(puzzle_color, out h, out s, out v);
			v = (0.500f);
			s = (0.500f);
			return Color.HSVToRGB(h, s, v);
		}

		public Color CalcBackgroundColor(Color puzzle_color)
		{
			return puzzle_color;
		}

		/// <summary>
		/// Keeps the hue with saturation 0.25 and value 0.65, so pure red becomes
		/// (0.65,0.4875,0.4875).
		/// </summary>
		public Color CalcDescriptionColor(Color puzzle_color)
		{
			float h, s, v;
			Color.RGBToHSV(puzzle_color, out h, out s, out v);
			v = (0.650f);
			s = (0.250f);
			return Color.HSVToRGB(h, s, v);
		}

		public void LoadAllAssets()
		{
			print("LobbyHandler.LoadAllAssets()");
			// Only entries without assets are loaded, so calling this again reloads nothing. The
			// synchronous clock path relies on these assets being present.
			foreach (var i in Cfg.me.puzzles_cfg)
			{
				if (i.assets == null)
					i.assets = Resources.Load<PuzzleEntryAssets>("Assets/" + i.puzzle_name + "_assets");
			}
		}

		

		private void UpdateClockInstantly(PuzzleCard card, bool initial = false)
		{
			PuzzleEntrySetup entry = Env.me.meta.FindPuzzleByCard(card);
			// The synchronous path uses entry.assets directly. The asynchronous path loads
			// "<name>_config" and polls each step until the load finishes before applying it.
			if (!App.AsyncAssets())
			{
				UpdateClockInstantlyImpl(card, entry, entry.assets);				
			}
			else
			{
				var op = Resources.LoadAsync<PuzzleEntryAssets>(entry.puzzle_name + "_config");

				new ActionSequence(
					new ActionTrigger(() => op.isDone),
					new ActionCall(() =>
					{
						var assets = (PuzzleEntryAssets)op.asset;
						UpdateClockInstantlyImpl(card, entry, assets);
					})
				).Start();
			}

			// The selective color is set immediately, even when the textures arrive later.
			if (initial)
				Env.me.fx_color.selectiveToColor = Env.me.meta.FindPuzzleByCard(card).color;
		}

		public void ToggleDescrpitionMode()
		{
			var card = GetFocusedPuzzle();
			// Flips the mode, then re-renders stats and clock for whichever card has focus,
			// including one still mid-roll.
			this.mode_solution = !this.mode_solution;
			UpdateStatsInstantly(card);
			UpdateClockInstantly(card);
		}

		void UpdateClockInstantlyImpl(PuzzleCard card, PuzzleEntrySetup entry, PuzzleEntryAssets assets)
		{			
			// The blank key image shows for uncompleted cards or outside solution mode. Otherwise
			// the glass shows.
			bool visual_solution = !this.mode_solution || card.completed == 0;
			
			clock_blank.gameObject.SetActive(visual_solution);
			clock_glass.gameObject.SetActive(!visual_solution);

			clock_glass.texture = assets.glass;
			clock_blank.texture = assets.key;
			clock_overlay.texture = assets.portal;

			clock_overlay.GetComponent<ShineVFX>().ChangeMainTexture(assets.portal, assets.gloss);		
			clock_glass.GetComponent<GlassVFX>().ChangeMainTexture(assets.glass, assets.mask, null);
			clock_blank.GetComponent<GlassVFX>().ChangeMainTexture(assets.key, null, null);


			float clock_scale = 1f;

			// After an asynchronous load, App.CleanupMemory runs once the textures have been
			// swapped.
			if (App.AsyncAssets())
				App.CleanupMemory();

		}

		void UpdateDescriptionInstantly(PuzzleCard card)
		{
		}

		
		void UpdateGradientInstantly(PuzzleCard card)
		{
		}
		

		void SetImageAlpha(RawImage img, float alpha)
		{
			// Keeps the image's RGB and replaces only the alpha.
			img.color = new Color(img.color.r, img.color.g, img.color.b, alpha);
		}

		public PuzzleCard GetFocusedPuzzle()
		{
			// Prefers the roll target so input during a transition acts on the card being rolled
			// to. It falls back to the default puzzle before any intro.
			var target = this.transition_target != null ? this.transition_target : this.current_puzzle;
			if (target == null)
				return Env.me.meta.GetDefaultPuzzle();
			return target;
		}

		

		void UpdateProgressIndicatorInstantly()
		{
			var state = Env.me.meta.State();
			int completed = state.puzzles.Count(i => i.completed > 0);
			int all = state.puzzles.Count;
			// Progress is shown as a count, for example "3/20".
			float pcnt = Mathf.RoundToInt((float)completed / all * 100f);
			progress_indicator.text = Localization.me.LocalizeAndUpper("STR_COMPLETED");
			progress_indicator_pcnt.text = completed + "/" + all;
			
			title_plate.GetComponent<ShineVFX>().Highlight(null);			

		}

		void Update()
		{
			var focus_card = GetFocusedPuzzle();
		}

		static Func<PuzzleCard, bool> eq;
		static Func<PuzzleCard, bool> er;
	}
}
