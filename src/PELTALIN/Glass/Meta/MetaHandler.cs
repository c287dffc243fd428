/*
 * Keeps the player's saved progress (puzzle cards, passed chapters, unlocked regions, completion
 * order) in one GameState that is built from config by NewGame or parsed from JSON by
 * LoadMetaFromString; most methods read `_state`, so one of those must run first. After a load,
 * ConvertStateIfRequired adds a card for every configured puzzle and upgrades old saves.
 * CompletePuzzle is the main write path: it updates counters and records, pays shard rewards, sets
 * Steam achievements, hands the card to the lobby, saves the profile and sends analytics. Badge
 * queries combine each card with its config entry to decide whether a country is locked, open or
 * complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Puzzle;
using Steamworks;
using UnityEngine;
using PELTALIN.Glass.UX;

namespace PELTALIN.Glass.Meta
{
	public class MetaHandler : MonoBehaviour
	{
		public const string CHAPTER_WELCOME = "I";
		public const string CHAPTER_FINAL = "IX";
		public const string MASTER_COUNTRY_NAME = "CMASTER";

		/// <summary>
		/// Null until NewGame or LoadMetaFromString runs, and replaced whole by either.
		/// </summary>
		private GameState _state;

		/// <summary>
		/// Construction is returned when no card exists for a country; the other three come from
		/// ResolveBadgeStatusForPuzzle.
		/// </summary>
		public enum BadgeStatus
		{
			Construction,
			Locked,
			Open,
			Complete
		}

		public UXAnimator.Intermission Intermission_Welcome()
		{
			return new UXAnimator.Intermission {chapter = CHAPTER_WELCOME, caption_strid = "STR_BEGIN_CAPTION", body_strid = "STR_BEGIN_BODY"};
		}

		public UXAnimator.Intermission Intermission_Before(string puzzle_id)
		{

			UXAnimator.Intermission i = null;
			if(i != null)
				if(!_state.chapters.Contains(i.chapter))
					return i;
			return null;
		}

		/// <summary>
		/// Only TWINS and MASTER have an after-intermission; once PassChapter has recorded its
		/// chapter, this returns null for that puzzle.
		/// </summary>
		public UXAnimator.Intermission Intermission_After(string puzzle_id)
		{
			UXAnimator.Intermission i = null;
			if(puzzle_id == "TWINS")
				i = new UXAnimator.Intermission {chapter = "III", caption_strid = "STR_TWINS_CAPTION", body_strid = "STR_TWINS_BODY"};
			if(puzzle_id == "MASTER")
				i = new UXAnimator.Intermission {chapter = CHAPTER_FINAL, caption_strid = "STR_FINAL_CAPTION", body_strid = "STR_FINAL_BODY"};

			if(i != null)
				if(!_state.chapters.Contains(i.chapter))
					return i;
			return null;  
		}

		public UXAnimator.Intermission Intermission_Final()
		{
			return new UXAnimator.Intermission {chapter = CHAPTER_FINAL, caption_strid = "STR_THANKS_CAPTION", body_strid = "STR_THANKS_BODY"};
		}

		/// <summary>
		/// Gives one uncompleted card per config entry and starts on the puzzle whose country_tag
		/// is "F1"; First throws if no such entry exists.
		/// </summary>
		public void NewGame()
		{
			Debug.Log("MetaHandler.NewGame()");
			_state = new GameState();
			_state.puzzles = new List<PuzzleCard>();
			foreach(var puzzle_setup in Cfg.me.puzzles_cfg)
			{
				var card = new PuzzleCard();
				card.puzzle_name = puzzle_setup.puzzle_name;
				card.completed = 0;
                _state.puzzles.Add(card);
			}
			_state.current = Cfg.me.puzzles_cfg.First(i=>i.country_tag =="F1").puzzle_name;
		}

		public bool HasChapter(string chapter)
		{
			return _state.chapters.Contains(chapter);
		}

		/// <summary>
		/// A chapter already in the list is ignored without saving, so repeated calls do not
		/// rewrite the profile.
		/// </summary>
		public void PassChapter(string chapter)
		{
			if(_state.chapters.Contains(chapter))
				return;
			
			_state.chapters.Add(chapter);

			Env.me.SaveProfile();
		}

		/// <summary>
		/// Five groups of six base-game puzzles; SyncArmAchivements sets ACH_&lt;key&gt; when all
		/// six of a group are completed on Nightmare.
		/// </summary>
		private Dictionary<string, List<string>> arms = new Dictionary<string, List<string>>
		{
		{"ARM_5", new List<string> { "FLOWER", "MUSIC", "PIANO", "GRANDMA", "KRAKEN", "MASTER"}},
		{"ARM_4", new List<string> { "VAMP", "CHESS", "TREE", "HATS", "CHINA", "CAGES"}},
		{"ARM_3", new List<string> { "CLOWN", "SMOKE", "BUTCHER", "PTYTS", "ROACHES", "JOKER"}},
		{"ARM_2", new List<string> { "KITTY", "KAPUSTA", "LOCKED", "CHOIR", "CANDLES", "MEDIC"}},
		{"ARM_1", new List<string> { "TWINS", "DISHES", "ULITKA", "MOLE", "PUMP", "FISH"}},
		}; 

		public void Enter()
		{
			UpdateSorting();
		}


		private void UpdateSorting()
		{
			// Orders cards by date_completed ascending, using the integer difference as the
			// comparison.
			_state.puzzles.Sort((i,j)=> (int)(i.date_completed-j.date_completed));
		}

		public CompleteResolution CompletePuzzle(string puzzle_name, bool animated, bool cheat=false)
		{
			Debug.Log("MetaHandler.CompeltePuzzle("+ puzzle_name +")");

			// Counts base-game (dlc == 0) puzzles never completed; if none were left before this
			// call, the game was already finished and analytics go to game_Replaying instead.
			int before = _state.puzzles.Where(i => i.completed == 0 && i.Setup().dlc == 0).Count();
			bool meta_done_start = before == 0;

			PuzzleCard card = FindPuzzleByName(puzzle_name);
			card.completed++;
			if(card.diff == Diff.Normal)
				card.completed_normal++;
			if(card.diff == Diff.Nightmare)
				card.completed_nightmare++;
			_state.last_completed_diff = card.diff;


			int after = _state.puzzles.Where(i => i.completed == 0 && i.Setup().dlc == 0).Count();

			// Rounded seconds spent in the current run at this difficulty; cheat mode forces 1200
			// (20 minutes).
			int time_played = Mathf.RoundToInt(card.invested_current[card.diff]);
			if(cheat)
			time_played = 20 * 60;

			// Only first completions enter `order`, which RibbonHandler uses to lay out the lobby
			// cards.
			if(card.completed == 1)
				_state.order.Add(puzzle_name);

			var result = new CompleteResolution();


			// First completion at a difficulty: sets the record to this run's time, marks the
			// result, gives shards to the host puzzle, and sets the puzzle and arm achievements.
			Action action = () =>
			{
				card.record_sec[card.diff] = time_played;
				result.complete_puzzle_for_the_first_time = true;

				{
				var country_data = card.Country();	
				if(!String.IsNullOrEmpty(country_data.reward_shards_tag)) // complete puzzle that holds shards for other puzzles
				{
					// The host is the shardhost country whose shardtag matches this country's
					// reward tag. Collected shards are capped at frags_count, for example 4 + 3
					// with 5 frags gives 5.
					var shart_host_cfg = Cfg.me.countries.FirstOrDefault(i=>i.shardhost && i.shardtag == country_data.reward_shards_tag);
					var target_puzzle = Env.me.meta.FindPuzzleByCountry(shart_host_cfg.country_tag);
					target_puzzle.collected += country_data.reward_shards_count;
					if(target_puzzle.collected > target_puzzle.Setup().frags_count)
						target_puzzle.collected = target_puzzle.Setup().frags_count;
				}
				}

					{
						SteamUserStats.SetAchievement("ACH_" + card.puzzle_name);
						SyncArmAchivements(false);
						SteamUserStats.StoreStats();
					}
			};

			// Each difficulty counter becomes 1 only once, so the action runs once for Normal and
			// once for Nightmare over the save's lifetime.
			if(card.completed_normal == 1 && card.diff == Diff.Normal)
			{
				action.Invoke();
			}

			if(card.completed_nightmare == 1 && card.diff == Diff.Nightmare)
			{
				action.Invoke();
			}

			// True only when this call finished the last base-game puzzle, for example before = 1
			// and after = 0.
			result.game_complete = before > 0 && after == 0;

			// On a first completion the action has just set the record to time_played, so the
			// check fails; only a strictly faster later run counts as beaten.
			if(time_played < card.record_sec[card.diff] )
			{
				result.beaten_record = true; 
				card.record_sec[card.diff] = time_played;
			}					

			card.invested_total += time_played;
			// Clears the in-progress time and stuck pieces for this difficulty, so the next
			// attempt starts fresh.
			card.invested_current[card.diff] = 0;
			card.last_sticked[card.diff].Clear();

			UpdateSorting();
			_state.current = puzzle_name;

			// The lobby only gets the card on its first completion at any difficulty; replays do
			// not add another card.
			if(card.completed == 1)
			{
				if(animated)
					Env.me.lobby.CompleteCardAnimated(card, result.game_complete);
				else
					Env.me.lobby.CompleteCardInstantly(card);
			}

			Debug.Log("MetaHandler.CompeltePuzzle().finished");
			Env.me.SaveProfile();

			string country_tag = FindPuzzleByCard(card).country_tag;

			if(!meta_done_start)
			{
				if(card.completed == 1)
				{
					GameAnalytics.CustomEvent("puzzle_Completed", new Dictionary<string, object>() 
					{ 
						{"counter",_state.puzzles.Where(i => i.completed > 0).Count()},
						{"country", country_tag},
						{"time", time_played/60f}
					});
				}
				if(card.completed > 1)
				{
					GameAnalytics.CustomEvent("puzzle_Replayed", new Dictionary<string, object>() 
					{ 
						{"country", country_tag},
						{"counter",card.completed},
						{"time", time_played/60f},
						{"beaten", result.beaten_record},
						{"record", card.record_sec[card.diff]/60f},
						{"total", card.invested_total/60f},
					});
				}

				if(result.game_complete)
				{
					int sum = 0;
					foreach(var p in _state.puzzles)
						sum += p.invested_total;
					

					GameAnalytics.CustomEvent("game_Completed", new Dictionary<string, object>() 
					{ 
						{"hours", sum/60f/60f},
					});
				}
			}
			else
			{
				GameAnalytics.CustomEvent("game_Replaying", new Dictionary<string, object>() 
				{ 
					{"country", country_tag},
					{"counter",card.completed},
					{"time", time_played/60f},
					{"beaten", result.beaten_record},
					{"record", card.record_sec[card.diff]/60f},
					{"total", card.invested_total/60f},
				});
			}

			return result;
		}

		public void UnlockRegion(string region)
		{
			if(_state.passes.Contains(region))
				return; 
			
			_state.passes.Add(region);
			Env.me.SaveProfile();

			// Europe and Africa raise no event, and the reported counter is the number of passed
			// regions minus two.
			if(region != "Europe" && region != "Africa")
			{
				GameAnalytics.CustomEvent("region_unlocked", new Dictionary<string, object>() 
				{ 
					{"region", region},
					{"counter", _state.passes.Count - 2 },
				});
			}	
		}

		public bool IsRegionUnlocked(string region)
		{
			return _state.passes.Contains(region);
		}


		public List<PuzzleCard> GetPuzzles()
		{
			// Returns a copy, so callers can iterate while FindPuzzleByName appends cards or
			// CompletePuzzle re-sorts the list.
			return _state.puzzles.ToList();
		}

		public PuzzleCard FindPuzzleByCountry(string country_tag)
		{
			// Matches through each card's config entry; FindPuzzleByCard throws if a saved card's
			// name is missing from config.
			return _state.puzzles.FirstOrDefault(p => FindPuzzleByCard(p).country_tag == country_tag);	
		}

		/// <summary>
		/// A puzzle present in config but missing from the save gets a new uncompleted card
		/// appended on first lookup. Null names and names unknown to both throw.
		/// </summary>
		public PuzzleCard FindPuzzleByName(string puzzle_name)
		{
			if(puzzle_name == null)
				throw new Exception("FindPuzzleByName(null)");
		
			var card =_state.puzzles.FirstOrDefault(p => p.puzzle_name == puzzle_name); // check save

			if(card == null)// not found in save, but it exist in cfg
			{
				var cfg = Cfg.me.FindPuzzle(puzzle_name); // check cfg
				if(cfg != null)
				{
					var card1 = new PuzzleCard();
					card1.puzzle_name = cfg.puzzle_name;
					card1.completed = 0;
					_state.puzzles.Add(card1);
					return card1;
				}

				
				throw new Exception("Unknown puzzle: " + puzzle_name);
			}
			return card;
		}

        public void CompleteAllPuzzlees()
		{
			// Iterates a snapshot because each CompletePuzzle call re-sorts `_state.puzzles`.
			foreach(var puzzle in _state.puzzles.ToArray())
			{
				CompletePuzzle(puzzle.puzzle_name, false, cheat: true);
			}
		}


		public PuzzleEntrySetup FindPuzzleCfgByCountry(string country_tag)
		{
			// FindPuzzleByCard returns null for a null card, so an unknown country reaches the
			// exception below.
			var puzzle = FindPuzzleByCard(FindPuzzleByCountry(country_tag));

			if(puzzle == null)
				throw new Exception("Not found puzzle for country: " + country_tag);

			return puzzle;

		}

		public void ConvertStateIfRequired()
		{
			// add dlc puzzles
			foreach(var puzzle_cfg in Cfg.me.puzzles_cfg)
			{
				// The lookup itself creates cards for configured puzzles the save lacks, such as
				// DLC puzzles added later.
				FindPuzzleByName(puzzle_cfg.puzzle_name);
			}


			// A revision "00" save has stuck pieces and in-progress time cleared for three
			// puzzles, then is marked "01" so this runs once.
			if(_state.revision == "00")
			{
				foreach(var id in new [] {"DISHES", "TWINS", "ULITKA"})
				{
					var card = _state.puzzles.First(i=>i.puzzle_name == id);
					if(card.last_sticked[Diff.Normal].Count > 0)
					{
						card.last_sticked[Diff.Normal].Clear();
						card.invested_current[Diff.Normal] = 0;
					}
					if(card.last_sticked[Diff.Nightmare].Count > 0)
					{
						card.last_sticked[Diff.Nightmare].Clear();
						card.invested_current[Diff.Nightmare] = 0;
					}					
				}
				_state.revision = "01";
			}

			Env.me.SaveProfile();
		}


		public PuzzleEntrySetup FindPuzzleByCard(PuzzleCard card)
		{
			if(card == null)
				return null;
			
			return Cfg.me.puzzles_cfg.First(p=>p.puzzle_name == card.puzzle_name);
		}

		public string SaveMetaToString()
		{
			return JsonConvert.SerializeObject(_state, Formatting.Indented, new JsonSerializerSettings());
		}
		
		public bool LoadMetaFromString(string meta)
		{
			try
			{
				// Unknown JSON fields are ignored; on a parse failure `_state` keeps its previous
				// value and false is returned.
				_state = JsonConvert.DeserializeObject<GameState>(meta, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore });
			}
			catch(Exception)
			{
				Debug.LogError("Error parsing save file: " + meta);
				return false;
			}
			return true;
		}

		public GameState State() {return _state;}

		public BadgeStatus ResolveBadgeStatusForCountry(string country_tag)
		{
			PuzzleCard puzzle = FindPuzzleByCountry(country_tag);
			
			if(puzzle == null)
				return BadgeStatus.Construction;
			
			return ResolveBadgeStatusForPuzzle(puzzle.puzzle_name);
		}

		/// <summary>
		/// A shard host with no shards collected stays Locked even if completed. Otherwise a
		/// completed card is Complete. An uncompleted puzzle is Open when it has no requirements or
		/// when any required country's puzzle is completed.
		/// </summary>
		public BadgeStatus ResolveBadgeStatusForPuzzle(string puzzle_name)
		{
			
			var card = FindPuzzleByName(puzzle_name);
			var cfg = FindPuzzleByCard(card);
			
			if(card != null)
			{
				if(cfg.country().shardhost)
				{
					if(card.collected == 0)
						return BadgeStatus.Locked;
				}	

				if(card.completed > 0)
					return BadgeStatus.Complete;
			}



			bool unlocked = cfg.Required_OR().Count == 0;
			foreach(var tar_country_tag in cfg.Required_OR()) // retrive target card
			{
				var target_puzzle_card = FindPuzzleByCountry(tar_country_tag); 
				// Required countries that have no puzzle card are skipped and do not block or open
				// anything.
				if(target_puzzle_card == null)
					continue; // skip empty card

				if(target_puzzle_card.completed > 0)				
				{
					unlocked = true; 
					break;
				}
			}

					
			if(unlocked)
				return BadgeStatus.Open;

			return BadgeStatus.Locked;
		}

		public PuzzleCard GetDefaultPuzzle()
		{
			// Throws if `current` names no card.
			return GetPuzzles().First(i => i.puzzle_name == _state.current);
		}


		/// <summary>
		/// Counts Nightmare completions per arm, leaving out TABLE, DLC puzzles and puzzles in no
		/// arm. An arm with exactly six gets its achievement; StoreStats runs only when `save` is
		/// set.
		/// </summary>
		private void SyncArmAchivements(bool save)
		{
			var arm_counts = new Dictionary<string, int>();
			foreach(var arm in arms.Keys)
				arm_counts.Add(arm, 0);

			foreach(var card in Env.me.meta.GetPuzzles())
			{
				if(card.completed_nightmare < 1)
					continue;

				if(card.puzzle_name == "TABLE")
					continue;

				if(card.Setup().dlc > 0)
					continue;

				var arm = arms.FirstOrDefault(i=>i.Value.Contains(card.puzzle_name)).Key;

				if(arm == null)
					continue;

				arm_counts[arm] ++;
			}
				
			foreach(var item in arm_counts)
			{
				if(item.Value == 6)
				{
					SteamUserStats.SetAchievement("ACH_" + item.Key);
					Debug.Log("Completed achievement ACH_" + item.Key);
				}

			}

			if(save)
				SteamUserStats.StoreStats();
		}

		/// <summary>
		/// Re-applies every achievement from saved state. Each completed puzzle gets
		/// ACH_&lt;NAME&gt;; base-game completions count toward ACH_WELCOME (1 or more) and
		/// ACH_FAREWELL (31 or more). Arm achievements follow, then a single StoreStats.
		/// </summary>
		public void SyncAchivements()
		{
			int total_solved = 0;

			var arm_counts = new Dictionary<string, int>();
			foreach(var arm in arms.Keys)
				arm_counts.Add(arm, 0);

			foreach(var card in Env.me.meta.GetPuzzles())
			{
				if(card.completed >= 1)
				{
					{
						if(card.Setup().dlc == 0)
							total_solved ++;

						var cfg = Cfg.me.FindPuzzle(card.puzzle_name);
						if(cfg != null)
							SteamUserStats.SetAchievement("ACH_" + cfg.puzzle_name.ToUpper());
					}

				}


				if(card.completed_nightmare < 1)
					continue;

				if(card.puzzle_name == "TABLE")
					continue;

				if(card.Setup().dlc > 0)
					continue;

				var arm = arms.FirstOrDefault(i=>i.Value.Contains(card.puzzle_name)).Key;

				if(arm == null)
					continue;

				arm_counts[arm] ++;
			}

			if(total_solved >= 1)
				SteamUserStats.SetAchievement("ACH_WELCOME");

		


			if(total_solved >= 31)
				SteamUserStats.SetAchievement("ACH_FAREWELL");

			SyncArmAchivements(save: false);
			SteamUserStats.StoreStats();
		}
	}
}
