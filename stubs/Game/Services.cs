// Stand-in for the game's services (Landfall.TABS): service locator, game state, game mode and its time service.
using System;
using System.Collections.Generic;
using Landfall.TABS.GameMode;
using Landfall.TABS.Services;
using UnityEngine;

namespace Landfall.TABS
{
    public static class ServiceLocator
    {
        static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        public static T GetService<T>() where T : class => services.TryGetValue(typeof(T), out object s) ? (T)s : null;
        public static void Register<T>(T service) where T : class => services[typeof(T)] = service;
    }

    public enum GameModeState { Battle, ShopCutscene, QuestCutscene }

    public static class CampaignPlayerDataHolder
    {
        public static GameModeState CurrentGameModeState { get; set; } = GameModeState.Battle;
    }
}

namespace Landfall.TABS.GameState
{
    /// <summary>Placement while units are set out, Battle once it starts.</summary>
    public enum GameState { PlacementState = 0, BattleState = 1, MainMenuState = 2 }

    public class GameStateManager
    {
        public GameState GameState { get; private set; } = GameState.PlacementState;
        public event Action<GameState> GameStateChanged;
        public void EnterPlacementState() => Set(GameState.PlacementState);
        public void EnterBattleState() => Set(GameState.BattleState);
        void Set(GameState state)
        {
            if (state == GameState) return;
            GameState = state;
            Debug.Log("[Game] State: " + state);
            GameStateChanged?.Invoke(state);
        }
    }
}

namespace Landfall.TABS.Services
{
    public interface ITimeService
    {
        float CurrentTargetTimeScale { get; }
        bool IsPaused();
        bool IsLocked();
        void SetState(float timeScale, float transitionTime, bool lockState);
    }
}

namespace Landfall.TABS.GameMode
{
    /// <summary>Sets Time.timeScale; a pause holds it at zero and a lock refuses changes.</summary>
    public class TimeService : ITimeService
    {
        bool paused;
        float beforePause = 1f;
        public float CurrentTargetTimeScale { get; private set; } = 1f;
        public bool Locked { get; set; }
        public bool IsPaused() => paused;
        public bool IsLocked() => Locked;
        public void SetState(float timeScale, float transitionTime, bool lockState)
        {
            if (Locked) return;
            CurrentTargetTimeScale = timeScale;
            if (!paused) Time.timeScale = timeScale;
        }
        public void SetPaused(bool pause)
        {
            if (pause == paused) return;
            paused = pause;
            if (pause) { beforePause = Time.timeScale; Time.timeScale = 0f; }
            else Time.timeScale = beforePause;
        }
    }

    public class CurtainController
    {
        public bool AreCurtainsClosed { get; set; }
    }

    public class BaseGameMode
    {
        public bool MatchOver { get; set; }
        public bool MenuOpen { get; set; }
        public bool SlowMoAllowed { get; set; } = true;
        public ITimeService TimeService { get; } = new TimeService();
        public CurtainController CurtainController { get; } = new CurtainController();
        public bool IsMenuOpen() => MenuOpen;
        public bool CanUseSlowMoInCurrentGameMode() => SlowMoAllowed;
    }

    public class GameModeService
    {
        public BaseGameMode CurrentGameMode { get; set; } = new BaseGameMode();
    }
}
