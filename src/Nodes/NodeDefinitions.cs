/*
 * Registers three special-event map nodes with the Inscryption API, each gated by a run-once
 * condition that can also wrap an extra check. The public Register defines each node's check and
 * passes it, with a sequencer type and icon file, to the private overload. That overload loads the
 * icon, wraps the check in a RunOnceCondition and hands everything to NewNodeManager.New.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DiskCardGame;
using InscryptionAPI.Nodes;

namespace BloodHornGodMod.Nodes
{
    /// <summary>三个特殊节点的注册与配置：黑暗奉献、混乱的数据、记忆镜。</summary>
    internal static class NodeDefinitions
    {
        /// <summary>
        /// Each key names its node and also keys its RunOnceCondition.
        /// </summary>
        internal const string DARK_OFFERING = "DarkOffering";
        internal const string CHAOTIC_DATA = "ChaoticData";
        internal const string MEMORY_MIRROR = "MemoryMirror";

        internal static void Register()
        {
            // 黑暗奉献：还剩松鼠（未改造成牺牲的兽）且卡组非空
            Register(DARK_OFFERING, typeof(DarkOfferingSequencer), "DarkOffering_icon.png",
                delegate {
                    // Once the removed squirrels reach the sequencer's side-deck count, none is
                    // left to convert, so the node is not offered.
                    if (ModState.SquirrelsRemoved >= DarkOfferingSequencer.SIDE_DECK_SQUIRRELS) return false;
                    var run = RunState.Run;
                    // A null run or deck hides the node instead of throwing.
                    return run != null && run.playerDeck != null && run.playerDeck.Cards.Count > 0;
                });
            // 混乱的数据：无额外条件
            Register(CHAOTIC_DATA, typeof(ChaoticDataSequencer), "ChaoticData_icon.png", null);
            // 记忆镜：至少解锁 2 个祭品
            Register(MEMORY_MIRROR, typeof(MemoryMirrorSequencer), "MemoryMirror_icon.png",
                delegate { return ModState.DistinctVesselCount() >= 2; });
            Plugin.LogInfo("节点注册完成：黑暗奉献 / 混乱的数据 / 记忆镜（每局各一次）。");
        }

        /// <summary>
        /// 一次注册三件套（图标 + 特殊事件池 + 游戏内条件 + 全局每局一次）。
        /// </summary>
        private static void Register(string key, Type sequencerType, string iconFile, Func<bool> extraCheck)
        {
            var icons = new List<Texture2D>();
            Texture2D icon = CardDefinitions.LoadTexture(iconFile);
            // A failed texture load leaves the icon list empty rather than adding null.
            if (icon != null) icons.Add(icon);

            var cond = new RunOnceCondition(key, extraCheck);
            var list = new List<NodeData.SelectionCondition> { cond };

            // The same single-condition list fills both condition arguments.
            NewNodeManager.New(
                Plugin.GUID,
                key,
                GenerationType.SpecialEvent,
                sequencerType,
                icons,
                list,
                list,
                null,
                null,
                null,
                null);
        }
    }
}
