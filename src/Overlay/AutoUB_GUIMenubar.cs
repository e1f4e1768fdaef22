/*
 * Draws an overlay menu bar that controls automatic UB timelines and battle flow. Each button is
 * registered in the constructor as an entry in the base class's buttons dictionary, together with
 * its click handler and an optional label. The timeline list and the selected index live in
 * BattleConfigurations and are reached through the two static properties, and every edit is
 * written back through SaveTimeLines. Excel import parses on a pool thread. Game objects and the
 * shown timeline list are only changed through UnityMainThreadDispatcher, and the result text is
 * passed back to MessageBox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DearImGuiInjection;
using ExcelDataReader;
using Il2CppInterop.Runtime;
using PrincessStudio.Overlay.Base;
using PrincessStudioDefinition;
using PrincessStudioDefinition.Config;
using PrincessStudioDefinition.Models;
using PrincessStudioDefinition.Models.Battle;
using ImGuiNET;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;
using Elements;
using Elements.Battle;
using _Elements;
using PrincessStudioDefinition.Models.Overlay;
using PrincessStudioDefinition.Models.Overlay.Enum;
using PrincessStudioDefinition.Utility;

namespace PrincessStudio.Overlay
{
	internal class AutoUB_GUIMenubar : MenuBar
	{
		private enum FrameType { Logic,Render }
		private enum EnableState { Start,Pause }

		private FrameType CurrentFrameType = FrameType.Logic;
		/// <summary>
		/// Starts in the state held by the stored UseAutoUBValue flag, so the Start button label
		/// matches the saved setting when the overlay opens.
		/// </summary>
		private EnableState CurrentEnableState = BattleConfigurations.UseAutoUBValue.Get() ? EnableState.Start : EnableState.Pause;

		/// <summary>
		/// The setter stores a new List built from the assigned value, not the assigned instance
		/// itself.
		/// </summary>
		private static List<GuildTimelineData> TimeLineData { get => BattleConfigurations.TimeLineDataValues.Get(); set => BattleConfigurations.TimeLineDataValues.Set(new List<GuildTimelineData>(value)); }
		private static int SelectedTimeLine { 
			get => BattleConfigurations.AutoUB_GUISelectedIndexValue.Get(); 
			set => BattleConfigurations.AutoUB_GUISelectedIndexValue.Set(value); } 

		/// <summary>
		/// Passed by ref to BeginPopupModal, so closing the modal clears it; the import result sets
		/// it back to true to show the message again.
		/// </summary>
		public bool m_open = true;

		public AutoUB_GUIMenubar(string identifier) {
			this.identifier = identifier;
            //ubtypeをbuttonに乗せて、frame情報を見やすくする
            buttons.Add((BuffParamKind.Gauge, "UBType"), (false, false, false, OnClickUBType, $"{CurrentFrameType}"));//最初のkindは意味ない

			buttons.Add((BuffParamKind.Gauge, "Start"), (false, false, false, OnClickStart, $"{CurrentEnableState}"));

			buttons.Add((BuffParamKind.Gauge, "Delete"), (false, false, false, OnClickDelete, null));
			buttons.Add((BuffParamKind.Gauge, "New"), (false, false, false, OnClickNew, null));
			buttons.Add((BuffParamKind.Gauge, "Import"), (false, false, false, async () => await OnClickImport(), null));
			buttons.Add((BuffParamKind.Gauge, "Run"), (false, false, false, OnClickRun, null));
			buttons.Add((BuffParamKind.Gauge, "Retire"), (false, false, false, OnClickRetire, null));
		}

		public override void Show() {
			base.Show();
		}

		public string messages;


		/// <summary>
		/// Opens the modal on every call and keeps it centred on screen (pivot 0.5, 0.5 at half the
		/// display size). Size is constrained between 200x100 and the measured size of messages.
		/// </summary>
		public void MessageBox()
		{
			ImGui.SetNextWindowSizeConstraints(new System.Numerics.Vector2(200, 100),
				new System.Numerics.Vector2(ImGui.CalcTextSize(messages).X, ImGui.CalcTextSize(messages).Y));
			ImGui.SetNextWindowPos(new System.Numerics.Vector2(ImGui.GetIO().DisplaySize.X * 0.5f, ImGui.GetIO().DisplaySize.Y * 0.5f),
				ImGuiCond.Always, new System.Numerics.Vector2(0.5f, 0.5f));
			ImGui.OpenPopup($"{PsImGuiWindows.MessageTitle}");

			if (ImGui.BeginPopupModal($"{PsImGuiWindows.MessageTitle}", ref m_open, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoDocking))
			{
				// Centres the text by placing the cursor at half of the leftover width and height,
				// e.g. window width 300 and text width 100 give X = 100.
				ImGui.SetCursorPosX((ImGui.GetWindowSize().X - 1f * ImGui.CalcTextSize(messages).X) * 0.5f);
				ImGui.SetCursorPosY((ImGui.GetWindowSize().Y - 1f * ImGui.CalcTextSize(messages).Y) * 0.5f);
				ImGui.Text(messages);
				ImGui.EndPopup();
			}
		}

		static void SaveTimeLines()
		{
			// Reading the list and assigning it back routes it through the setter, which passes a
			// fresh copy to TimeLineDataValues.Set; the methods here save their in-place list
			// edits this way.
			TimeLineData = TimeLineData;
		}

		void OnClickUBType()
		{
			CurrentFrameType = CurrentFrameType == FrameType.Logic ? FrameType.Render : FrameType.Logic;
			// Dictionary values are tuples, so the entry is rebuilt with the same flags and
			// handler and a new last element, the label text.
			var item = buttons[(BuffParamKind.Gauge, "UBType")];
			(bool e, bool s, bool h, Action a) = (item.effect, item.state, item.hide, item.OnClick);
			buttons[(BuffParamKind.Gauge, "UBType")] = (e, s, h, a,$"{CurrentFrameType}");
		}

		void OnClickStart()
		{
			CurrentEnableState = CurrentEnableState == EnableState.Start ? EnableState.Pause : EnableState.Start;
			var item = buttons[(BuffParamKind.Gauge, "Start")];
			(bool e, bool s, bool h, Action a) = (item.effect, item.state, item.hide, item.OnClick);
			buttons[(BuffParamKind.Gauge, "Start")] = (e, s, h, a,$"{CurrentEnableState}");
			BattleConfigurations.UseAutoUBValue.Set(CurrentEnableState == EnableState.Start);
		}

		void OnClickDelete() {
			// After a removal, an empty list is replaced by the configured default, and the
			// selection moves back by one unless it is already 0.
			if (TimeLineData.Count > 0) TimeLineData.RemoveAt(SelectedTimeLine);
			if (TimeLineData.Count == 0) TimeLineData = BattleConfigurations.TimeLineDataDefault;
			if (SelectedTimeLine > 0) SelectedTimeLine--;
			SaveTimeLines();
		}

		void OnClickNew()
		{
			// Appends an entry and selects it, so the next edit or import targets it.
			TimeLineData.Add(new GuildTimelineData(6));
			SelectedTimeLine = TimeLineData.Count - 1;
			SaveTimeLines();
		}

		async Task OnClickImport()
		{
			// Adds and selects a blank entry before the file dialog, so a cancelled import still
			// leaves the new blank timeline in place.
			TimeLineData.Add(new GuildTimelineData(6));
			SelectedTimeLine = TimeLineData.Count - 1;
			SaveTimeLines();

			using IExcelDataReader reader = EXCELHelper.OpenExcel(out string name);//ファイルが思い通りじゃなくてもエラーにはならない

			// A null reader or name ends the import with no message shown.
			if (reader == null || name == null) return;

			// Shift is read here, on the render thread. Parsing runs on a pool thread; the result text
			// is shown by reopening the modal, on Unity's main thread after the timeline it reports.
			bool defence = ImGui.IsKeyPressed(ImGui.GetKeyIndex(ImGuiKey.LeftShift));
			string message = await Task.Run(
				() => ReadAndPostTimeLine(reader, name, defence));
			// Assigns both fields on the main thread, so the next MessageBox call shows the parse
			// result.
			UnityMainThreadDispatcher.Enqueue(() => (messages, m_open) = (message, true));
		}

		/// <summary>
		/// Returns text for the message box and never throws, since any exception is turned into an
		/// "Error:" string. On success the new timeline is queued for the main thread, and
		/// "Success!" can be returned before that queued update runs.
		/// </summary>
		static string ReadAndPostTimeLine(IExcelDataReader reader, string name, bool defence) {
			try
			{
				var errors = new List<string>();
				GuildTimelineData data = EXCELHelper.ReadExcel(reader, name, errors);
				// Joins every collected error, each on its own line, e.g. two errors give
				// "\nA\nB".
				string txt = ""; foreach (string e in errors) txt += $"\n{e}";
				if (data == null)
				{
					return $"Error: {txt}";
				}
				//データの調整はここでする
				GuildTimelineData info = new() {
					TimeLineName = data.TimeLineName,
					FrameType = data.FrameType,
					//invokeは押し続けたときのみ有効
					PartyType = defence ? Elements.ePartyType.PARTY_DEFENCE.ToString() : Elements.ePartyType.PARTY_CLAN_DEFENCE.ToString(),
					PlayerGroupData = new GuildPlayerGroupData()
				};
				info.PlayerGroupData.UBExecTimeData = data.PlayerGroupData.UBExecTimeData;
				// Values below 90 are rewritten as Math.Round(5400 - 60 * f); values of 90 or more
				// stay as they are. E.g. 1.5 becomes 5400 - 90 = 5310, and 120 stays 120.
				info.PlayerGroupData.UBExecTimeData =
				info.PlayerGroupData.UBExecTimeData
				.Select(d => d.Select(f =>
				f < 90f ? (float)Math.Round(5400 - 60 * f) : f
				).ToList()).ToList();
				// Pads with empty lists to at least 6, e.g. 4 imported lists get 2 empty ones
				// added. Longer input is not trimmed.
				if (info.PlayerGroupData.UBExecTimeData.Count < 6)
				{
					int par = 6 - info.PlayerGroupData.UBExecTimeData.Count;
					for (int i = 0; i < par; i++)
						info.PlayerGroupData.UBExecTimeData.Add(new());
				}

				// The import normally lands on the blank entry OnClickImport just selected; only
				// an out-of-range selection appends a new entry instead. The list the overlay draws
				// changes on Unity's main thread.
				UnityMainThreadDispatcher.Enqueue(() =>
				{
					if (SelectedTimeLine < 0 || SelectedTimeLine >= TimeLineData.Count)
					{
						TimeLineData.Add(info);
						SelectedTimeLine = TimeLineData.Count - 1;
					}
					else TimeLineData[SelectedTimeLine] = info;

					SaveTimeLines();
				});
				return $"Success!";
			}
			catch (Exception e) {
				return $"Error: {e.Message + e.StackTrace}";
			}
		}

		void OnClickRun()
		{
			// Without a ViewManager instance nothing is queued and the background mode is left
			// unchanged.
			if (ManagerSingleton<ViewManager>.Instance == null) return;

			UnityMainThreadDispatcher.Enqueue(() =>
			{
				if (ManagerSingleton<SaveDataManager>.Instance.MultiTargetConfirm != 1) {
					ManagerSingleton<SaveDataManager>.Instance.MultiTargetConfirm = 1;
				}
				// On CLAN_BATTLE_TOP, the handler returns to the previous view when that is the
				// battle map or ADVENTORI_TOP, then starts the battle in a delayed callback.
				// Otherwise it starts directly from the current view.
				if (ManagerSingleton<ViewManager>.Instance.CurrentViewId == eViewId.CLAN_BATTLE_TOP) {
					if (ManagerSingleton<ViewManager>.Instance.BeforeViewId == eViewId.CLAN_BATTLE_BATTLE_MAP) {
						ManagerSingleton<ViewManager>.Instance.ChangeViewReturnId(ManagerSingleton<ViewManager>.Instance.BeforeViewId);
						ManagerSingleton<ViewManager>.Instance.delayCallback(2, DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(() =>
						 {
							 ClanBattleUtil.onBattleStartButton();
						 })));
					}
					if (ManagerSingleton<ViewManager>.Instance.BeforeViewId == eViewId.ADVENTORI_TOP) {
						ManagerSingleton<ViewManager>.Instance.ChangeViewReturnId(ManagerSingleton<ViewManager>.Instance.BeforeViewId);
						ManagerSingleton<ViewManager>.Instance.delayCallback(2, DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(() =>
						{
							// A QuestId of 0 means no battle request is sent.
							if (_Elements._TalentQuestUtility.QuestId != 0)
							{
								TalentQuestUtility.requestBattleStart(_Elements._TalentQuestUtility.QuestId, null);
							}
						})));
					}
				}
				else {
					if (ManagerSingleton<ViewManager>.Instance.CurrentViewId == eViewId.CLAN_BATTLE_BATTLE_MAP) {
						ClanBattleUtil.onBattleStartButton();
					}
					if (ManagerSingleton<ViewManager>.Instance.CurrentViewId == eViewId.ADVENTORI_TOP) {
						if (_Elements._TalentQuestUtility.QuestId != 0)
						{
							TalentQuestUtility.requestBattleStart(_Elements._TalentQuestUtility.QuestId, null);
						}
					}
				}
			});
			// Set right away on the calling thread, without waiting for the queued view change or
			// battle start.
			BattleDataProcessor.BackgroundMode = (true, BattleDataProcessor.Instances.Count + 1);
		}

		void OnClickRetire()
		{
			// Only acts while a battle manager exists and its state is WAVE_IN_PROGRESS; in any
			// other state the click does nothing.
			if (Singleton<BattleResourceManager>.Instance == null) return;
			if (Singleton<BattleResourceManager>.Instance.BattleManager == null) return;
			if (Singleton<BattleResourceManager>.Instance.BattleManager.GameState != eBattleGameState.WAVE_IN_PROGRESS) return;
			UnityMainThreadDispatcher.Enqueue(() => 
			{
				// The retire itself goes through BattleHeaderController's manager on the main
				// thread, not through the manager checked above.
				BattleHeaderController.Instance.battleManager.RetireBattle();
			});
		}
	}
}
