/*
 * Draws an interactive battle timeline inside an ImGui window from a BattleDataProcessor's
 * per-unit state and abnormal-state lists. FillInsideWindow lays out a ruler row, then a
 * collapsible group for each unit: a header row with a +/- toggle, a row of state bars with
 * start-frame labels beneath them, and, when the group is open, its abnormal-state bars. Two local
 * functions do the per-row work. RenderCleanup draws and hit-tests one bar and records its hover
 * flag in IsHoveredDict, which the caller reads right afterwards to decide on a tooltip.
 * RenderCleanupGroupSwitch draws a group header and flips IsOpenDict. After the rows, the method
 * handles range measuring, Ctrl+wheel zoom, right-drag panning and scrollbars, all through the
 * shared TimelineScale and TimelineOffset.
 */
using ImGuiNET;
using PrincessStudio.Overlay.Base;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using PrincessStudioDefinition.Models.Overlay.Enum;
using PrincessStudioDefinition.Models.Battle;
using PrincessStudioDefinition;
using PrincessStudioDefinition.Utility;
using System.Linq;
using PrincessStudioDefinition.Models.Db;
using PrincessStudio.Utility.Extensions;


namespace PrincessStudio.Overlay
{
    /// <summary>
    /// Timeline window for recorded battle data. The layout state it reads and writes is kept in
    /// members rather than locals, so zoom, scroll position, group folding, hover flags and range
    /// selection survive from one frame to the next. This includes TimelineScale, TimelineOffset,
    /// IsOpenDict, IsHoveredDict and the range-selection fields.
    /// </summary>
    internal class BattleVisualizer : Style
    {
        /// <summary>
        /// Processor bound to this window. The window-name constructor leaves it null, and then
        /// Instance falls back to the shared BattleDataProcessor.Instance.
        /// </summary>
        public BattleDataProcessor? instance;
        private BattleDataProcessor Instance => instance ?? BattleDataProcessor.Instance;

        /// <summary>
        /// Both dictionaries are keyed by unit id, and each list is drawn in its stored order. The
        /// state dictionary drives the loop over units; the abnormal-state one is only looked up
        /// per unit.
        /// </summary>
        private Dictionary<int, List<UnitStateInputData>> AllUnitStateInputDic => Instance.AllUnitStateInputDic;
        private Dictionary<int, List<UnitAbnormalStateChangeData>> AllUnitAbnormalStateInputDic => Instance.AllUnitAbnormalStateInputDic;

        /// <summary>
        /// Window named by a PsImGuiWindows value. It sets no instance, so it shows whatever the
        /// shared processor currently holds.
        /// </summary>
        public BattleVisualizer(PsImGuiWindows name, Window? parent = null) : base(name.ToString(), parent)
        {
        }

        /// <summary>
        /// The visible title is the battle timestamp converted to local time. ImGui hides the part
        /// after ##, but that part still makes the window ID unique. It combines the random seed
        /// with the current UTC time so that two windows for the same battle get different IDs.
        /// </summary>
        public BattleVisualizer(BattleDataProcessor instance, Window? parent = null) : base($"{TimeZoneInfo.ConvertTimeFromUtc(instance.Timestamp, TimeZoneInfo.Local)}##{instance.RandomSeed}{DateTime.UtcNow}BattleVisualizer", parent)
        {
            this.instance = instance;
        }

        protected override void FillInsideWindow()
        {
            // Nothing is drawn until at least one unit has recorded states. This early return also
            // skips the scrollbars and the close bookkeeping at the end of the method.
            if (Instance == null) return;
            if (Instance.AllUnitStateInputDic.Count == 0) return;
            // The height comes from the remaining content region. The width is the unscaled pixel
            // width times TimelineScale, so zooming changes the item's width.
            TimelinePixelY = ImGui.GetContentRegionAvail().Y;
            var size = ImGui.CalcItemSize(new(0, 0), TimelinePixelX * TimelineScale, TimelinePixelY);

            var timelineRect = new ImRect() { Min = ImGui.GetCursorScreenPos(), Max = ImGui.GetCursorScreenPos() + size };
            // Reserves the rectangle in the window layout so that any widgets that follow are
            // placed after it.
            ImGui.ItemSize(timelineRect);
            var contentW = TimelinePixelX * TimelineScale;
            // cursor is the content origin shifted by TimelineOffset, which is zero or negative
            // after clamping, and it moves down as rows are drawn. contentCursorStart keeps the
            // origin for measuring total height and for converting mouse X back to frames.
            var cursor = timelineRect.Min + TimelineOffset;
            var contentCursorStart = cursor;
            var pDraw = ImGui.GetWindowDrawList();

            var id = ImGui.GetID("Timeline");
            // Shrinks the hit and clip area by the scrollbar thickness, leaving strips below and
            // to the right for the two scrollbars drawn at the end.
            timelineRect.Max -= new Vector2(ScrollBarSize, ScrollBarSize);

            // Registers the whole timeline as one item under the "Timeline" ID, which the
            // right-drag panning also uses. Everything inside runs only when ItemAdd returns true.
            if (ImGuiExtensions.ItemAdd(timelineRect, id))
            {
                // This is the first of two clip rects, and both are popped near the end of this
                // block. Any early return added between the push and the pops would leave the clip
                // stack unbalanced.
                ImGui.PushClipRect(timelineRect.Min, timelineRect.Max, true);

                // Shared by every bar drawn this frame. Once one item claims hover, later
                // overlapping items see anyHovered and stay unhovered, so at most one bar is
                // highlighted and shows a tooltip.
                bool anyHovered = false;

                // Draws one bar for exactly one of the two data kinds. Passing both, or neither,
                // returns without touching IsHoveredDict. The horizontal span runs from the start
                // to the end logical frame times TimelineScale, and depth picks the row below
                // cursor in BarHeight units. Otherwise it always writes the hover result to
                // IsHoveredDict, even for a clipped bar, so the caller reads this frame's value.
                void RenderCleanup(UnitStateInputData? unitStateInputData, UnitAbnormalStateChangeData? unitAbnormalStateChangeData, uint id, int depth, string pName)
                {
                    if (unitStateInputData != null && unitAbnormalStateChangeData != null)
                        return;

                    // Never set false here, so the hover write at the end of RenderCleanup always
                    // runs once a bar's span is known.
                    bool swapAnyHoveredItem = true;
                    bool currentIsHovered = false;
                    float itemStart;
                    float itemDuring;
                    if (unitStateInputData != null)
                    {
                        // itemDuring is an end position, not a length. Example: start 300 and end
                        // 420 at scale 2 give x from 600 to 840 pixels right of cursor.
                        itemStart = unitStateInputData.StartLogicalFrameCount * TimelineScale;
                        itemDuring = unitStateInputData.EndLogicalFrameCount * TimelineScale;
                    }
                    else if (unitAbnormalStateChangeData != null)
                    {
                        itemStart = unitAbnormalStateChangeData.StartLogicalFrameCount * TimelineScale;
                        itemDuring = unitAbnormalStateChangeData.EndLogicalFrameCount * TimelineScale;
                    }
                    else
                    {
                        return;
                    }

                    var barPos = depth * BarHeight;

                    var barSize = new ImRect() { Min = cursor + new Vector2(itemStart, barPos), Max = cursor + new Vector2(itemDuring, barPos + BarHeight) };
                    //Force the minimum size of an item to be at least 1 pixel.
                    barSize.Max.X = Math.Max(barSize.Max.X, barSize.Min.X + 1);
                    // The caller builds a separate ID for each bar; its ID strings include render
                    // frame counts so that bars of the same kind do not share an ID.
                    if (ImGuiExtensions.ItemAdd(barSize, id))
                    {
                        ImColor abilityNameColor;

                        // Type 0 states use the plain background text colour. Every other state,
                        // and every abnormal state, gets a colour derived from a name by
                        // ColorFromString.
                        if (unitStateInputData == null || unitStateInputData.Type != 0)
                        {
                            string? abilityName;
                            // For Type 3 states with skill data, the name is the skill's
                            // master-data name, found by a linear search on SkillID. Otherwise the
                            // label passed in is used. If the lookup finds nothing, abilityName is
                            // null and that null is passed to ColorFromString.
                            if (unitStateInputData == null || unitStateInputData.Type != 3 || unitStateInputData.SkillData == null)
                            {
                                abilityName = pName;

                            }
                            else
                            {
                                var lookUpSkillFromIDResult = MasterDataContext.Instance.SkillData.Where(x => x.SkillId == unitStateInputData.SkillData.SkillID).FirstOrDefault();
                                abilityName = lookUpSkillFromIDResult?.Name;
                            }
                            abilityNameColor = abilityName.ColorFromString();
                        }
                        else
                        {
                            abilityNameColor = new() { Value = BGTextColor };
                        }
                        var barColor = abilityNameColor;
                        var textColor = new ImColor() { Value = new Vector4(0.9f, 0.9f, 0.9f, 1f) };

                        // States labelled UB ignore the name-derived colour and use a fixed
                        // purple.
                        if (unitStateInputData != null && BattleData.StateLabels[unitStateInputData.Type] == "UB")
                        {
                            barColor = new() { Value = new Vector4(0.8470588f, 0.627451f, 0.8470588f, 1f) };
                        }
                        // Copy of the colour at 80% brightness. The fill is a vertical gradient
                        // with barColor along the top and barColorDark along the bottom.
                        var barColorDark = new ImColor() { Value = barColor.Value * new Vector4(0.8f, 0.8f, 0.8f, 1.0f) };

                        // IsItemHovered refers to the item just registered by ItemAdd, which is
                        // this bar.
                        currentIsHovered = ImGui.IsItemHovered() && !anyHovered;
                        anyHovered |= currentIsHovered;

                        bool pressed = false;
                        bool held = false;

                        // A left click on a unit-state bar passes that state to StateDetails.
                        // Clicks on abnormal-state bars have no effect.
                        if (ImGui.ButtonBehavior(barSize, ImGui.GetItemID(), ref pressed, ref held, ImGuiButtonFlags.MouseButtonLeft))
                        {
                            if (unitStateInputData != null)
                            {
                                StateDetails.AddDetails(unitStateInputData, null);
                            }
                        }


                        // Inset of the fill from the bar edge. Vertically it is BarPadding on each
                        // side. Horizontally it is at most half the width minus one, so narrow
                        // bars still get a fill of non-negative width. Example: a 6-pixel bar
                        // allows at most 2 pixels per side, and a 1-pixel bar gets 0.
                        var barMaxWidth = Math.Max((barSize.Max.X - barSize.Min.X) * 0.5f - 1, 0);
                        var thickness = new Vector2(Math.Min(BarPadding, barMaxWidth), BarPadding);

                        // Hover brightens both gradient colours by 1.2 and adds a 3-pixel outline
                        // at 1.5 times the base colour. These brightened values carry on into the
                        // UB tag drawn below.
                        if (currentIsHovered)
                        {
                            var barColorHovered = new ImColor() { Value = barColor.Value * new Vector4(1.5f, 1.5f, 1.5f, 1.0f) };
                            barColor.Value *= new Vector4(1.2f, 1.2f, 1.2f, 1.0f);
                            barColorDark.Value *= new Vector4(1.2f, 1.2f, 1.2f, 1.0f);


                            pDraw.AddRectFilledMultiColor(barSize.Min + thickness, barSize.Max - thickness,
                                                                ImGui.ColorConvertFloat4ToU32(barColor.Value), ImGui.ColorConvertFloat4ToU32(barColor.Value),
                                                                ImGui.ColorConvertFloat4ToU32(barColorDark.Value), ImGui.ColorConvertFloat4ToU32(barColorDark.Value));
                            pDraw.AddRect(barSize.Min, barSize.Max, ImGui.ColorConvertFloat4ToU32(barColorHovered.Value), 0, ImDrawFlags.None, 3);
                        }
                        else
                        {
                            pDraw.AddRectFilledMultiColor(barSize.Min + thickness, barSize.Max - thickness,
                                                                ImGui.ColorConvertFloat4ToU32(barColor.Value), ImGui.ColorConvertFloat4ToU32(barColor.Value),
                                                                ImGui.ColorConvertFloat4ToU32(barColorDark.Value), ImGui.ColorConvertFloat4ToU32(barColorDark.Value));
                        }


                        // Names are drawn only on bars wider than 10 pixels. A name narrower than
                        // 90% of the bar is centred in it. Otherwise, on bars wider than 30
                        // pixels, the name starts 4 pixels in from the left edge, vertically
                        // centred, with the ellipsis drawn after its full width.
                        if (barSize.Max.X - barSize.Min.X > 10)
                        {
                            var text = pName;
                            var textSize = ImGui.CalcTextSize(text);
                            var ellipsis = "...";
                            var ellipsisTextSize = 20;
                            if (textSize.X < (barSize.Max.X - barSize.Min.X) * 0.9f)
                            {
                                pDraw.AddText(barSize.Min + (new Vector2(barSize.Max.X - barSize.Min.X, BarHeight) - textSize) * 0.5f, ImGui.ColorConvertFloat4ToU32(textColor.Value), text);
                            }
                            else if ((barSize.Max.X - barSize.Min.X) > (ellipsisTextSize + 10))
                            {
                                var startPos = barSize.Min + new Vector2(4, (BarHeight - textSize.Y) * 0.5f);
                                pDraw.AddText(startPos, ImGui.ColorConvertFloat4ToU32(textColor.Value), text);
                                pDraw.AddText(startPos + new Vector2(textSize.X, 0), ImGui.ColorConvertFloat4ToU32(textColor.Value), ellipsis);
                            }
                        }

                        // For the two state labels compared here, the start logical frame is
                        // printed in the row below the bar, centred on the bar's left edge. Frame
                        // 0 is left unlabelled.
                        if (unitStateInputData != null)
                        {
                            if (BattleData.StateLabels[unitStateInputData.Type] == "普攻" || BattleData.StateLabels[unitStateInputData.Type] == "技能")
                            {
                                if (unitStateInputData.StartLogicalFrameCount != 0)
                                {
                                    var frameText = $"{unitStateInputData.StartLogicalFrameCount}";
                                    var frameTextSize = ImGui.CalcTextSize(frameText);
                                    pDraw.AddText(barSize.Min + new Vector2(-frameTextSize.X * 0.5f, BarHeight), ImGui.ColorConvertFloat4ToU32(textColor.Value), frameText);
                                }
                            }
                        }

                        // UB states also get a name tag above the bar. Example with BarHeight 20
                        // and text 14 pixels tall: y = bar top + (-10 - 14) * 0.5 = bar top - 12,
                        // and x is centred on the bar.
                        if (unitStateInputData != null && BattleData.StateLabels[unitStateInputData.Type] == "UB")
                        {
                            var text = pName;
                            var textSize = ImGui.CalcTextSize(text);
                            var pos = barSize.Min + (new Vector2(barSize.Max.X - barSize.Min.X, -0.5f * BarHeight) - textSize) * 0.5f;
                            // The tag's background pads the text by 3 pixels horizontally and 1
                            // pixel vertically. The Min shift after drawing removes that padding
                            // to place the text.
                            var topBGRect = new ImRect() { Min = pos - new Vector2(3, 1), Max = pos + textSize + new Vector2(3, 1) };
                            // The tag needs its own ID so it can be hit-tested separately from the
                            // bar. The ID is built from the skill id and the render frames.
                            string UBLabelId = $"{BattleData.StateLabels[unitStateInputData.Type]}UBLabel##{unitStateInputData.SkillID}{unitStateInputData.StartRenderFrameCount}{unitStateInputData.EndRenderFrameCount}";
                            if (ImGuiExtensions.ItemAdd(topBGRect, ImGui.GetID(UBLabelId)))
                            {
                                // A hovered label counts as the bar hovered: the value stored in
                                // IsHoveredDict for the unit state covers both.
                                currentIsHovered |= ImGui.IsItemHovered() && !anyHovered;
                                anyHovered |= currentIsHovered;

                                pressed = false;
                                held = false;

                                // Clicking the tag opens the same details as clicking the bar.
                                if (ImGui.ButtonBehavior(topBGRect, ImGui.GetItemID(), ref pressed, ref held, ImGuiButtonFlags.MouseButtonLeft))
                                {
                                    if (unitStateInputData != null)
                                    {
                                        StateDetails.AddDetails(unitStateInputData, null);
                                    }
                                }

                                if (currentIsHovered)
                                {
                                    var barColorHovered = new ImColor() { Value = barColor.Value * new Vector4(1.5f, 1.5f, 1.5f, 1.0f) };
                                    barColor.Value *= new Vector4(1.2f, 1.2f, 1.2f, 1.0f);
                                    barColorDark.Value *= new Vector4(1.2f, 1.2f, 1.2f, 1.0f);

                                    pDraw.AddRectFilledMultiColor(topBGRect.Min, topBGRect.Max - thickness,
                                                                        ImGui.ColorConvertFloat4ToU32(barColor.Value), ImGui.ColorConvertFloat4ToU32(barColor.Value),
                                                                        ImGui.ColorConvertFloat4ToU32(barColorDark.Value), ImGui.ColorConvertFloat4ToU32(barColorDark.Value));
                                    pDraw.AddRect(topBGRect.Min, topBGRect.Max, ImGui.ColorConvertFloat4ToU32(barColorHovered.Value), 0, ImDrawFlags.None, 3);
                                }
                                else
                                {
                                    pDraw.AddRectFilledMultiColor(topBGRect.Min + thickness, topBGRect.Max - thickness,
                                                                        ImGui.ColorConvertFloat4ToU32(barColor.Value), ImGui.ColorConvertFloat4ToU32(barColor.Value),
                                                                        ImGui.ColorConvertFloat4ToU32(barColorDark.Value), ImGui.ColorConvertFloat4ToU32(barColorDark.Value));
                                }

                                topBGRect.Min += new Vector2(3, 1);
                                pDraw.AddText(topBGRect.Min, ImGui.ColorConvertFloat4ToU32(textColor.Value), text);
                            }
                        }
                    }

                    // Stores this frame's hover result, keyed by the data object itself. The
                    // caller checks it immediately after RenderCleanup returns to decide on the
                    // tooltip.
                    if (swapAnyHoveredItem)
                    {
                        if (unitStateInputData != null)
                        {
                            IsHoveredDict[unitStateInputData] = currentIsHovered;
                        }
                        if (unitAbnormalStateChangeData != null)
                        {
                            IsHoveredDict[unitAbnormalStateChangeData] = currentIsHovered;
                        }
                    }

                }

                // Draws a unit's header row at the current cursor.Y across the full timeline
                // width. It draws a dark band, a thick top separator, a square +/- toggle of
                // text-line height at the left edge, and then the group name. IsOpenDict must
                // already hold pName. It returns the state read before any click, so a toggle
                // takes effect on the next frame.
                bool RenderCleanupGroupSwitch(string pName, uint id)
                {
                    pDraw.AddRectFilled(new Vector2(timelineRect.Min.X, cursor.Y), new Vector2(timelineRect.Max.X, cursor.Y + BarHeight), ImGui.ColorConvertFloat4ToU32(new Vector4(0, 0, 0, 0.3f)));
                    pDraw.AddLine(new Vector2(timelineRect.Min.X, cursor.Y), new Vector2(timelineRect.Max.X, cursor.Y), ImGui.ColorConvertFloat4ToU32(BGTextColor), 4);

                    var open = IsOpenDict[pName];

                    var pos = new Vector2(timelineRect.Min.X, cursor.Y);
                    // The toggle is a square whose side equals the text line height, and the group
                    // name starts right after it.
                    var size = ImGui.GetTextLineHeight();

                    var rect = new ImRect() { Min = pos, Max = pos + new Vector2(size, size) };
                    if (ImGuiExtensions.ItemAdd(rect, id))
                    {
                        if (ImGui.IsItemHovered())
                            pDraw.AddRect(ImGui.GetItemRectMin() + new Vector2(0, 4), ImGui.GetItemRectMax() - new Vector2(2, -2), ImGui.ColorConvertFloat4ToU32(BGTextColor), 3);
                        pDraw.AddText(ImGui.GetItemRectMin() + new Vector2(2, 2), ImGui.ColorConvertFloat4ToU32(BGTextColor), open ? "-" : "+");

                        bool pressed = false, held = false;

                        rect = new ImRect() { Min = ImGui.GetItemRectMin(), Max = ImGui.GetItemRectMax() };
                        if (ImGui.ButtonBehavior(rect, id, ref pressed, ref held, ImGuiButtonFlags.MouseButtonLeft))
                        {
                            IsOpenDict[pName] = !open;
                        }
                    }

                    pos.X += size;
                    pDraw.AddText(pos, ImGui.ColorConvertFloat4ToU32(BGTextColor), pName);

                    return open;
                }


                // Pixels per tick at the current zoom. Example: a content width of 1800 pixels
                // with 90 ticks gives 20 pixels per tick.
                float gridFrequency = contentW / TicksInTimeline;// 1 tick per sec.
                // Ruler row background over the top BarHeight of the timeline, with a faint
                // outline that extends 10 pixels past each side.
                pDraw.AddRectFilled(timelineRect.Min, new Vector2(timelineRect.Max.X, timelineRect.Min.Y + BarHeight), ImGui.ColorConvertFloat4ToU32(new Vector4(0, 0, 0, 0.1f)));
                pDraw.AddRect(timelineRect.Min - new Vector2(10, 0), new Vector2(timelineRect.Max.X + 10, timelineRect.Min.Y + BarHeight), ImGui.ColorConvertFloat4ToU32(new Vector4(1f, 1f, 1f, 0.4f)));

                // TicksInTimeline ticks are drawn. Labels count down from 90s, and every other tick
                // is labelled and shaded.
                for (int gx = 0; gx < TicksInTimeline; gx++)
                {
                    float gridX = gx * gridFrequency;
                    float width = 1 * gridFrequency;
                    var pos = new Vector2(cursor.X + gridX, timelineRect.Min.Y);
                    // Tick marks fill the lower half of the ruler row. They are offset by cursor.X
                    // so they scroll and zoom with the bars.
                    pDraw.AddLine(pos + new Vector2(0, BarHeight * 0.5f), pos + new Vector2(0, BarHeight), ImGui.ColorConvertFloat4ToU32(BGTextColor));

                    if (gx % 2 == 0)
                    {
                        // Each even tick shades a column one tick wide from below the ruler to the
                        // bottom, which gives alternating stripes.
                        pDraw.AddRectFilled(pos + new Vector2(0, BarHeight), pos + new Vector2(width, timelineRect.Max.Y), ImGui.ColorConvertFloat4ToU32(new Vector4(1, 1, 1, 0.02f)));
                        var text = $"{TicksInTimeline - gx}s";
                        pDraw.AddText(pos + new Vector2(5, 0), ImGui.ColorConvertFloat4ToU32(BGTextColor), text);
                    }
                }

                // Unit rows start below the ruler.
                cursor.Y += BarHeight;

                // Nested clip that excludes the ruler row, so unit rows scrolled upward disappear
                // under the ruler instead of being drawn over it.
                ImGui.PushClipRect(timelineRect.Min + new Vector2(0, BarHeight), timelineRect.Max, true);
                foreach (var unitid in AllUnitStateInputDic.Keys)
                {
                    // Ids strictly between 600000 and 1000000 are shown as enemies: the name is
                    // looked up for id minus 500000 and a fixed suffix is appended. Example:
                    // 605101 looks up 105101.
                    var unitname = unitid > 600000 && unitid < 1000000 ? Utils.CacheSearchName(unitid - 500000) + "（敌方）" : (Utils.CacheSearchName(unitid));
                    // The group name includes the unit id. This one string is the IsOpenDict key,
                    // the toggle's ID source and the header text.
                    var groupName = $"{unitname} [{unitid}]";
                    // New units start collapsed, and TryAdd keeps the user's choice on later
                    // frames.
                    IsOpenDict.TryAdd(groupName, false);
                    // Units without abnormal-state data keep an empty list, so the abnormal-state
                    // loop does nothing for them.
                    var unitAbnormalStateDatas = new List<UnitAbnormalStateChangeData>();
                    //如果有 AbnormalStateChange 则绘制
                    if (AllUnitAbnormalStateInputDic.TryGetValue(unitid, out List<UnitAbnormalStateChangeData>? value))
                    {
                        unitAbnormalStateDatas = value;
                    }
                    // The header is drawn in the unit's top row. The state bars below are drawn at
                    // depth 1, one row lower.
                    var isOpen = RenderCleanupGroupSwitch(groupName, ImGui.GetID(groupName));
                    //Render unitStates
                    foreach (var unitStateInputData in AllUnitStateInputDic[unitid])
                    {
                        // Skips zero-length states, where both the logical and render start and
                        // end frames match.
                        if (unitStateInputData.StartLogicalFrameCount != unitStateInputData.EndLogicalFrameCount || unitStateInputData.StartRenderFrameCount != unitStateInputData.EndRenderFrameCount)
                        {
                            // TryAdd only makes sure the key exists. RenderCleanup overwrites the
                            // value before the tooltip check reads it.
                            IsHoveredDict.TryAdd(unitStateInputData, true);
                            var stateLabel = BattleData.StateLabels[unitStateInputData.Type];
                            // The ID combines the label, unit id and render frames, so two states
                            // of the same unit and type stay distinct.
                            var structId = $"{BattleData.StateLabels[unitStateInputData.Type]}##{unitid}{unitStateInputData.StartRenderFrameCount}{unitStateInputData.EndRenderFrameCount}";
                            RenderCleanup(unitStateInputData, null, ImGui.GetID(structId), 1, stateLabel);

                            //information tips.
                            if (IsHoveredDict[unitStateInputData] && ImGuiExtensions.BeginTooltip())
                            {
                                // Start and end times are each shown as render frame in green,
                                // then a slash, then logical frame in orange, all on one line.
                                ImGui.Text($"{StringEx.GetLocalizedValue("current_state")}：{stateLabel}");
                                // start time
                                ImGui.Text($"{StringEx.GetLocalizedValue("start_time")}：");
                                ImGui.SameLine();
                                ImGui.TextColored(new(0.25f, 0.75f, 0.25f, 1f), $"{unitStateInputData.StartRenderFrameCount}");
                                ImGui.SameLine();
                                ImGui.Text("/");
                                ImGui.SameLine();
                                ImGui.TextColored(new(1f, 0.75f, 0.25f, 1f), $"{unitStateInputData.StartLogicalFrameCount}");
                                ImGui.SameLine();
                                // end time
                                ImGui.Text($"{StringEx.GetLocalizedValue("end_time")}：");
                                ImGui.SameLine();
                                ImGui.TextColored(new(0.25f, 0.75f, 0.25f, 1f), $"{unitStateInputData.EndRenderFrameCount}");
                                ImGui.SameLine();
                                ImGui.Text("/");
                                ImGui.SameLine();
                                ImGui.TextColored(new(1f, 0.75f, 0.25f, 1f), $"{unitStateInputData.EndLogicalFrameCount}");

                                //Skill infomation
                                if (unitStateInputData.SkillData != null)
                                {
                                    //Normal Attack of Summon should not be -50w.
                                    unitStateInputData.SkillData.Unitid = unitStateInputData.SkillData.Unitid > 600000 && unitStateInputData.SkillData.Unitid < 1000000 ? unitStateInputData.SkillData.Unitid - 500000 : unitStateInputData.SkillData.Unitid;
                                    // The Unitid rewrite just above changes the shared skill data
                                    // in place. The result is below 600000, so repeating it on
                                    // later frames leaves it unchanged; for example, 605101
                                    // becomes 105101 once.
                                    ImGui.Text($"{StringEx.GetLocalizedValue("target_name")}：{unitStateInputData.SkillData.UnitName}");
                                    ImGui.SameLine();
                                    ImGui.Text($"{StringEx.GetLocalizedValue("target_id")}：{unitStateInputData.SkillData.Unitid}");
                                    ImGui.Text($"{StringEx.GetLocalizedValue("skill_name")}：{unitStateInputData.SkillData.SkillName}");
                                    ImGui.SameLine();
                                    ImGui.Text($"{StringEx.GetLocalizedValue("skill_id")}：{unitStateInputData.SkillData.SkillID}");
                                    ImGui.Text(unitStateInputData.SkillData.CurrentSkillState.GetDescription());
                                    // Actions marked Additional print no header of their own. Only
                                    // their damage lines appear, each prefixed with its logical
                                    // frame count.
                                    foreach (var actionExecData in unitStateInputData.SkillData.ActionExecDatas)
                                    {
                                        if (!actionExecData.Additional)
                                        {
                                            // Only the last two digits of the action id are shown;
                                            // for example, 1234502 shows as 2.
                                            ImGui.Text($"[{StringEx.GetLocalizedValue("action")}{actionExecData.ActionID % 100}]");
                                            ImGui.Text($"　{StringEx.GetLocalizedValue("category")}：{actionExecData.ActionType}");
                                            ImGui.Text($"　{StringEx.GetLocalizedValue("execution_time")}：{actionExecData.ExecLogicalFrame}/{actionExecData.ExecRenderFrameCount}");
                                            ImGui.Text($"　{StringEx.GetLocalizedValue("target")}：");
                                            ImGui.SameLine();
                                            ImGui.TextColored(new(135 / 255f, 206 / 255f, 235 / 255f, 1), $"{actionExecData.GetTarget()}");
                                            ImGui.Text($"　");
                                            ImGui.SameLine();
                                            ImGui.Text($"{actionExecData.GetDescribe()}");
                                        }

                                        foreach (var playerDamageData in actionExecData.PlayerDamages)
                                        {
                                            var isAdditional = actionExecData.Additional;

                                            // Sources in the enemy id range are named by id minus
                                            // 500000 and get the localized enemy suffix. The
                                            // target is always named by its raw id.
                                            var isSummon = playerDamageData.Source > 600000 && playerDamageData.Source < 1000000;

                                            ImGui.Text($"　　{(isAdditional ? (object)playerDamageData.LogicalFrameCount : "")}{(isSummon ? Utils.CacheSearchName(playerDamageData.Source - 500000) : Utils.CacheSearchName(playerDamageData.Source))}{(isSummon ? StringEx.GetLocalizedValue("parenthesized_enemy") : "")}{StringEx.GetLocalizedValue("against")}{Utils.CacheSearchName(playerDamageData.Target)}{StringEx.GetLocalizedValue("dealt")}");
                                            ImGui.SameLine();
                                            // Critical hits show the damage in yellow, and normal
                                            // hits in red.
                                            ImGui.TextColored(playerDamageData.IsCritical ? new Vector4(1, 1, 0, 1) : new Vector4(1, 0, 0, 1), $"{playerDamageData.DealtDamage}");
                                            ImGui.SameLine();
                                            ImGui.Text($"{(playerDamageData.IsCritical ? StringEx.GetLocalizedValue("critical_damage_points") : StringEx.GetLocalizedValue("damage_points"))}");

                                            ImGui.Text($"　　" + StringEx.GetLocalizedValue("critical_ratio") + "：");
                                            ImGui.SameLine();
                                            ImGui.TextColored(new(1, 0, 0, 1), $"{playerDamageData.CriticalRate}");
                                            ImGui.SameLine();
                                            ImGui.Text($",{StringEx.GetLocalizedValue("critical_rate")}：");
                                            ImGui.SameLine();
                                            ImGui.TextColored(new(1, 0, 0, 1), $"{playerDamageData.CriticalDamageRateDoubled}");

                                        }
                                    }

                                }

                                ImGui.EndTooltip();
                            }

                        }

                    }


                    // Moves past this unit's three fixed rows: the header, the state bars and the
                    // start-frame labels under them.
                    cursor.Y += 3 * BarHeight;
                    // Row index passed as depth to RenderCleanup for abnormal states. It is reset
                    // for each unit.
                    var position = 0;
                    if (isOpen)
                    {
                        bool isAbnormalStateEnd = true;
                        foreach (var data in unitAbnormalStateDatas)
                        {
                            // Zero-length abnormal states are skipped and take no row.
                            if (data.StartLogicalFrameCount != data.EndLogicalFrameCount || data.StartRenderFrameCount != data.EndRenderFrameCount)
                            {
                                var hasEnd = false;
                                var isEndAbnormalState = data.EndLogicalFrameCount == (int)TicksInTimeline * 60;
                                var addAbnormalStateToEndList = new List<ToEndAbnormalState>();
                                var positionOffSetArray = new List<int>();
                                if (isEndAbnormalState && isAbnormalStateEnd)
                                {
                                    var lookUpResult = addAbnormalStateToEndList.Find(a => a.ChangeData.GetDescription() == data.GetDescription());
                                    if (lookUpResult != null)
                                    {
                                        position = lookUpResult.Position;
                                        hasEnd = true;
                                    }
                                }
                                if (!hasEnd)
                                {
                                    for (; position < positionOffSetArray.Count; position++)
                                    {
                                        if (positionOffSetArray[position] <= data.StartLogicalFrameCount)
                                        {
                                            positionOffSetArray[position] = data.EndLogicalFrameCount;
                                            break;
                                        }
                                    }

                                    if (position >= positionOffSetArray.Count)
                                    {
                                        positionOffSetArray.Add(data.EndLogicalFrameCount);
                                    }
                                }

                                if (isEndAbnormalState && !hasEnd)
                                    addAbnormalStateToEndList.Add(new ToEndAbnormalState(data, position));

                                // As with unit states, RenderCleanup replaces this seed value
                                // before it is read.
                                IsHoveredDict.TryAdd(data, true);
                                // The ID combines the description with the render frames, which
                                // keeps identical effects at different times apart.
                                var itemId = ImGui.GetID($"{data.GetDescription()}##{data.StartRenderFrameCount}{data.EndRenderFrameCount}");
                                // Drawn position * BarHeight below the current cursor.Y. The
                                // description is both the bar text and the source of its colour.
                                RenderCleanup(null, data, itemId, position, data.GetDescription());

                                if (IsHoveredDict[data] && ImGuiExtensions.BeginTooltip())
                                {
                                    ImGui.Text($"{StringEx.GetLocalizedValue("current_state")}：{data.GetDescription()}");
                                    ImGui.Text($"{StringEx.GetLocalizedValue("start_time")}：");
                                    ImGui.SameLine();
                                    ImGui.TextColored(new(0.25f, 0.75f, 0.25f, 1f), $"{data.StartRenderFrameCount}");
                                    ImGui.SameLine();
                                    ImGui.Text("/");
                                    ImGui.SameLine();
                                    ImGui.TextColored(new(1f, 0.75f, 0.25f, 1f), $"{data.StartLogicalFrameCount}");
                                    ImGui.SameLine();
                                    // end time
                                    ImGui.Text($"{StringEx.GetLocalizedValue("end_time")}：");
                                    ImGui.SameLine();
                                    ImGui.TextColored(new(0.25f, 0.75f, 0.25f, 1f), $"{data.EndRenderFrameCount}");
                                    ImGui.SameLine();
                                    ImGui.Text("/");
                                    ImGui.SameLine();
                                    ImGui.TextColored(new(1f, 0.75f, 0.25f, 1f), $"{data.EndLogicalFrameCount}");

                                    ImGui.EndTooltip();
                                }

                                // Each drawn abnormal state moves the cursor down one BarHeight.
                                cursor.Y += BarHeight;
                            }

                        }
                    }
                    // Separator under the unit's block, drawn whether or not the group is open.
                    pDraw.AddLine(new Vector2(timelineRect.Min.X, cursor.Y), new Vector2(timelineRect.Max.X, cursor.Y), ImGui.ColorConvertFloat4ToU32(BGTextColor));
                }

                // Total content height, including the ruler row. The offset clamp and the vertical
                // scrollbar both use it.
                var contentH = (cursor.Y - contentCursorStart.Y);

                // Measuring and zoom respond only while this window has focus. Right-drag panning
                // further down works regardless of focus.
                if (ImGui.IsWindowFocused())
                {
                    //Input Length Measuring (开始选择时间区域)
                    if(!IsSelectingRange && ImGui.IsMouseHoveringRect(timelineRect.Min, timelineRect.Max))
                    {
                        if(ImGui.IsMouseClicked(ImGuiMouseButton.Left))
                        {
                            // Stores the screen X where the drag began. The selection stays active
                            // across frames until the left button is released.
                            RangeSelectionStart = ImGui.GetMousePos().X;
                            IsSelectingRange = true;
                        }
                    }
                    else if (IsSelectingRange)
                    {
                        if(ImGui.IsMouseReleased(ImGuiMouseButton.Left))
                        {
                            IsSelectingRange = false;
                        }
                        else
                        {
                            // The overlay fades in over the first 30 pixels of drag, so a plain
                            // click shows nothing. Alpha is the drag distance divided by 30,
                            // clamped to 0..1.
                            var diff = Math.Abs(ImGui.GetMousePos().X - RangeSelectionStart);
                            var fadeA = Math.Clamp(diff / 30.0f, 0, 1);
                            if(fadeA> 0)
                            {
                                // Measured length in ticks: drag distance divided by pixels per
                                // tick. Example: 60 pixels at 20 pixels per tick reads 3.
                                float rulerTime = diff / gridFrequency;

                                //Render rectangle
                                pDraw.AddRectFilled(new Vector2(RangeSelectionStart, timelineRect.Min.Y),
                                                      new Vector2(ImGui.GetMousePos().X, timelineRect.Max.Y),
                                                      ImGui.ColorConvertFloat4ToU32(new Vector4(1, 1, 1, 0.1f)));
                                //Render line.
                                pDraw.AddLine(new Vector2(RangeSelectionStart, timelineRect.Min.Y),
                                                new Vector2(RangeSelectionStart, timelineRect.Max.Y),
                                                ImGui.ColorConvertFloat4ToU32(new Vector4(1, 1, 1, 0.3f)),
                                                3);
                                pDraw.AddLine(new Vector2(ImGui.GetMousePos().X, timelineRect.Min.Y),
                                                new Vector2(ImGui.GetMousePos().X, timelineRect.Max.Y),
                                                ImGui.ColorConvertFloat4ToU32(new Vector4(1, 1, 1, 0.3f)),
                                                3);

                                //Implict a color;
                                ImColor lineColor = new() { Value = FGTextColor };
                                // Only the arrow and its text fade in; the shaded rectangle and
                                // the two edge lines keep a fixed alpha.
                                lineColor.Value.W *= fadeA;
                                var line1Pos = new Vector2(RangeSelectionStart, ImGui.GetMousePos().Y);
                                var line2Pos = ImGui.GetMousePos();
                                // Makes line1Pos the left end, so that the arrowheads, which point
                                // outward, land on the correct sides.
                                if(line1Pos.X > line2Pos.X)
                                {
                                    (line2Pos, line1Pos) = (line1Pos, line2Pos);
                                }
                                pDraw.AddLine(line1Pos, line2Pos, ImGui.ColorConvertFloat4ToU32(lineColor.Value));
                                pDraw.AddLine(line1Pos, line1Pos + new Vector2(5, 5), ImGui.ColorConvertFloat4ToU32(lineColor.Value));
                                pDraw.AddLine(line1Pos, line1Pos + new Vector2(5, -5), ImGui.ColorConvertFloat4ToU32(lineColor.Value));
                                pDraw.AddLine(line2Pos, line2Pos + new Vector2(-5, 5), ImGui.ColorConvertFloat4ToU32(lineColor.Value));
                                pDraw.AddLine(line2Pos, line2Pos + new Vector2(-5, -5), ImGui.ColorConvertFloat4ToU32(lineColor.Value));
                                // Draw time indicator.
                                string input = $"Time: {rulerTime} s, Start Frame: {(RangeSelectionStart - contentCursorStart.X) / TimelineScale}, End Frame: {(ImGui.GetMousePos().X - contentCursorStart.X) / TimelineScale}";
                                // The frame values in the text are recovered by subtracting
                                // contentCursorStart.X, which already includes the scroll offset,
                                // and dividing by TimelineScale. Example: at scale 2, a point 100
                                // pixels right of the content origin is frame 50.
                                var textSize = ImGui.CalcTextSize(input);
                                // The text is centred horizontally on the arrow and sits just
                                // above it.
                                pDraw.AddText((line1Pos + line2Pos) / 2 - new Vector2(textSize.X * 0.5f, textSize.Y),
                                                ImGui.ColorConvertFloat4ToU32(lineColor.Value), input);
                            }
                        }
                    }

                    // Ctrl+wheel zooms in log space. Each wheel notch changes the log of the scale
                    // by 0.2, which multiplies the scale by about 1.22.
                    float zoomAmount = 0.0f;
                    if (ImGui.IsKeyDown(ImGuiKey.LeftCtrl) || ImGui.IsKeyDown(ImGuiKey.RightCtrl))
                        zoomAmount += ImGui.GetIO().MouseWheel / 5;

                    if (zoomAmount != 0.0f)
                    {
                        float currentLogTimelineScale = (float)Math.Log(TimelineScale);
                        // The new scale is clamped to 0.5..100 before the factor is computed. At a
                        // limit, scaleFactor becomes 1 and the offset stays where it is.
                        float newTimelineScale = (float)Math.Clamp(Math.Exp(currentLogTimelineScale + zoomAmount), 0.50f, 100f);
                        float scaleFactor = (newTimelineScale / TimelineScale);
                        TimelineScale *= scaleFactor;

                        Vector2 mousePos = ImGui.GetMousePos() - timelineRect.Min;
                        // Keeps the content point under the mouse fixed. Example: scale goes from
                        // 1 to 1.2214 with the mouse 200 pixels into the timeline and offset 0.
                        // New offset = 200 - 200 * 1.2214 ≈ -44.3, so content that was at 200 is
                        // again at 200.
                        TimelineOffset = new Vector2(mousePos.X - (mousePos.X - TimelineOffset.X) * scaleFactor, TimelineOffset.Y);
                    }

                }


                {
                    // Dragging with the right button anywhere on the timeline pans by the mouse
                    // delta. It uses the same ID as the timeline item.
                    bool pressed = false, held = false;
                    ImGui.ButtonBehavior(timelineRect, id, ref pressed, ref held, ImGuiButtonFlags.MouseButtonRight);
                    if (held)
                    {
                        TimelineOffset += ImGui.GetIO().MouseDelta;
                    }
                }

                // Clamps the offset between 0 and the visible size minus the content size, with
                // that lower bound capped at 0. Content cannot be dragged past either end, and
                // content smaller than the view stays at offset 0. The vertical visible size
                // excludes three BarHeight rows.
                TimelineOffset = TimelineOffset.ImClamp(new Vector2(0, 0).ImMin(new Vector2(ImGui.GetContentRegionAvail().X, ImGui.GetWindowContentRegionMax().Y - 3 * BarHeight) - new Vector2(contentW, contentH)), new Vector2(0, 0));

                // Pops the ruler-excluding clip first and then the timeline clip, the reverse of
                // the order they were pushed.
                ImGui.PopClipRect();

                ImGui.PopClipRect();


                //HBar
                var scrollHOffset = -(long)TimelineOffset.X;
                // ScrollbarEx works with a positive scroll amount while TimelineOffset is
                // negative, hence the sign flips before and after the call. The horizontal bar
                // sits in the strip removed from timelineRect earlier.
                var rect = new ImRect() { Min = new Vector2(timelineRect.Min.X, timelineRect.Max.Y), Max = new Vector2(timelineRect.Max.X + ScrollBarSize, timelineRect.Max.Y + ScrollBarSize) };
                ImGui.ScrollbarEx(rect, ImGui.GetID("ScrollH"), ImGuiAxis.X, ref scrollHOffset, (long)ImGui.GetContentRegionAvail().X, (long)contentW, ImDrawFlags.None);
                TimelineOffset = new Vector2(-scrollHOffset, TimelineOffset.Y);

                //VBar
                var scrollVOffset = -(long)TimelineOffset.Y;
                // The vertical bar sits in the right-hand strip. It uses the same sign conversion
                // and takes contentH as the total size.
                rect = new ImRect() { Min = new Vector2(timelineRect.Max.X, timelineRect.Min.Y), Max = new Vector2(timelineRect.Max.X + ScrollBarSize, timelineRect.Max.Y) };
                ImGui.ScrollbarEx(rect, ImGui.GetID("ScrollV"), ImGuiAxis.Y, ref scrollVOffset, (long)ImGui.GetContentRegionAvail().Y, (long)contentH, ImDrawFlags.None);
                TimelineOffset = new Vector2(TimelineOffset.X, -scrollVOffset);
            }

            // Only windows bound to a specific processor do this. Once the window's open flag is
            // false, that false is stored for this window in PsImGuiOverlay.m_battleVisualizers.
            if(instance != null)
                if(m_isOpened == false)
                        PsImGuiOverlay.m_battleVisualizers[this]=m_isOpened;
        }
    }
}
