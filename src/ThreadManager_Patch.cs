/*
 * Hooks the game's frame loop. A transpiler on ThreadManager.ProcessFrame inserts a call to
 * OnTaskBegin with the task number before the task delegate is loaded, and a call to OnPhaseEnd
 * after a phase barrier wait. OnTaskBegin captures receiver requests at the assembler consumption
 * task and runs BeforeTransport at the station idle task. OnPhaseEnd runs AfterTransport and the
 * lab output fix when the last task seen was the profiler event. Both hooks log exceptions instead
 * of letting them reach the frame loop.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace PlanetFreeze
{
    public static class ThreadManager_Patch
    {
        /// <summary>
        /// Last task number passed to OnTaskBegin; OnPhaseEnd reads it to tell which phase just
        /// ended.
        /// </summary>
        private static EGameLogicTask currentTask;

        public static void OnTaskBegin(int taskNum)
        {
            try
            {
                currentTask = (EGameLogicTask)taskNum;
                switch (currentTask)
                {
                    case EGameLogicTask.OnFactoryConsumeAssemblerComponents:
                        if (FreezeManager.Mode != FreezeMode.Off)
                            FreezeManager.CaptureReceiverRequests();
                        break;
                    case EGameLogicTask.OnStationIdle:
                        BeforeTransport();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[PlanetFreeze] Error on task begin {currentTask}: \n" + e.ToString());
            }
        }

        public static void OnPhaseEnd()
        {
            try
            {
                // Only the phase whose last task was DeepProfilerEvent triggers the
                // after-transport work.
                if (currentTask == EGameLogicTask.DeepProfilerEvent)
                {
                    AfterTransport();
                    GameTick_Patch.FixLocalLabOutput();
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[PlanetFreeze] Error on phase end {currentTask}: \n" + e.ToString());
            }
        }

        private static void BeforeTransport()
        {
            GameLogic logic = GameMain.logic;
            // Factories without a manager, or whose manager is inactive, are skipped.
            for (int i = 0; i < logic.factoryCount; i++)
            {
                if (MainManager.TryGet(logic.factories[i].index, out var factoryManager) && factoryManager.IsActive)
                {
                    factoryManager.StationBeforeTransport();
                }
            }

            if (FreezeManager.Mode != FreezeMode.Off)
                FreezeManager.MineFrozenFactories();

            // Refresh the batch evaluation order when the factory set has
            // changed.
            if (logic.factoryCount != GameMain.data.factoryCount)
            {
                // ResetFrame sizes the context for the data's factory count, then each factory's
                // transport weight is filled in and sorted.
                int enabledThreads = logic.threadController.threadManager.enabledWorkerThreadCount;
                BatchTaskContext context = logic.threadController.gameThreadContext.planetTransport;
                context.ResetFrame(GameMain.data.factoryCount, enabledThreads);
                for (int i = 0; i < GameMain.data.factoryCount; i++)
                {
                    PlanetFactory factory = GameMain.data.factories[i];
                    context.batchValues[i] = factory.transport.workerThreadWeight;
                }
                context.SortValues();
            }

            // Deferred ship-split dispatch for this frame's planets.
            ShipSplit.Prepare(logic.threadController.threadManager.enabledWorkerThreadCount);
        }

        private static void AfterTransport()
        {
            // Run the chunks that are still queued.
            ShipSplit.Finish();

            // Finish comes before StationAfterTransport, so every deferred station has been ticked
            // when the after hooks run.
            GameLogic logic = GameMain.logic;

            for (int i = 0; i < logic.factoryCount; i++)
            {
                if (MainManager.TryGet(logic.factories[i].index, out var factoryManager) && factoryManager.IsActive)
                {
                    factoryManager.StationAfterTransport();
                }
            }
        }

        private static void WarnUnexpectedTask()
        {
            if (currentTask != EGameLogicTask.TransportOneStep_Part5 && currentTask != EGameLogicTask.DeepProfilerEvent && currentTask != EGameLogicTask.OnStationIdle)
                Log.Warn(currentTask);
        }

        [HarmonyTranspiler, HarmonyPatch(typeof(ThreadManager), "ProcessFrame")]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator il)
        {
            CodeMatcher matcher = new CodeMatcher(instructions, il);
            // Matches the load of the OnTaskLogic delegate followed by a local load. With useEnd
            // false the matcher stays on the first instruction, so the insert lands before the
            // delegate load.
            matcher.MatchForward(
                false,
                new CodeMatch(OpCodes.Ldarg_0),
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(ThreadManager), "OnTaskLogic")),
                new CodeMatch(i => i.IsLdloc())
            );

            if (matcher.IsValid)
            {

                // Offset 2 of the match is the local load, copied so OnTaskBegin receives the same
                // task number as the delegate.
                var ldTask = matcher.InstructionAt(2);
                matcher.Insert(
                    new CodeInstruction(ldTask.opcode, ldTask.operand),
                    new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ThreadManager_Patch), nameof(OnTaskBegin))
                    )
                );
            }
            else
            {
                Log.Error("Transpiler ThreadManager.ProcessFrame Error: Could not find injection point for OnTaskBegin");
            }

            // Searches on from the first insertion. With useEnd true the matcher ends on the
            // SignalAndWait call, and Advance(1) places OnPhaseEnd after the wait returns.
            matcher.MatchForward(
                true,
                new CodeMatch(OpCodes.Ldarg_0),
                new CodeMatch(OpCodes.Call, AccessTools.DeclaredPropertyGetter(typeof(ThreadManager), nameof(ThreadManager.phaseBarrier))),
                new CodeMatch(OpCodes.Ldc_I4_0),
                new CodeMatch(OpCodes.Callvirt, AccessTools.Method(typeof(HybridBarrier), nameof(HybridBarrier.SignalAndWait)))
            );
            if (matcher.IsValid)
            {
                matcher.Advance(1);
                matcher.Insert(
                    new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ThreadManager_Patch), nameof(OnPhaseEnd))
                    )
                );
            }
            else
            {
                Log.Error("Transpiler ThreadManager.ProcessFrame Error: Could not find injection point for OnPhaseEnd");
            }

            return matcher.InstructionEnumeration();
        }
    }
}
