using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using SolvoBex.Util;

namespace SolvoBex.Config
{
  /// <summary>
  /// Live-reloads the server CFG when edited on disk while the world is open (dedicated server
  /// or as host), so toggles take effect immediately rather than needing a restart.
  ///   - Watch only while a server instance exists (ZNet.Awake/Shutdown postfixes); never on
  ///     a remote client.
  ///   - No-op if the file is deleted while the world is open.
  ///   - Debounce via an unscaled-time coroutine (WaitForSecondsRealtime) so a burst of rapid
  ///     editor saves collapses into one reload; FileSystemWatcher.SynchronizingObject delivers
  ///     the events on the main thread.
  /// ConfigFile.Reload() keeps the SAME bound ConfigEntry instances and fires SettingChanged
  /// for each one whose value actually changed.
  /// </summary>
  internal static class ConfigLiveReload
  {
    /// <summary>
    /// Events arriving within this many real seconds of each other restart the wait, so a save
    /// burst lasting 3 s reloads once, about 1 s after the last event.
    /// </summary>
    private const float DebounceSeconds = 1.0f;

    private static ConfigFile _config;
    private static MonoBehaviour _host;
    private static FileSystemWatcher _watcher;
    private static Coroutine _debounceRoutine;

    /// <summary>
    /// Must run before any ZNet.Awake fires, or the first hosted world is never watched. Throws if
    /// ZNet lacks Awake or Shutdown, so startup fails loudly instead of silently never watching.
    /// </summary>
    internal static void Begin(MonoBehaviour host, ConfigFile config, Harmony harmony)
    {
      _host = host;
      _config = config;

      MethodInfo awake = AccessTools.Method(typeof(ZNet), "Awake");
      if (awake == null) throw new InvalidOperationException("ZNet.Awake() not found - Valheim version mismatch?");
      MethodInfo shutdown = AccessTools.Method(typeof(ZNet), "Shutdown");
      if (shutdown == null) throw new InvalidOperationException("ZNet.Shutdown() not found - Valheim version mismatch?");

      harmony.Patch(awake,
        postfix: new HarmonyMethod(typeof(ConfigLiveReload), nameof(Postfix_ZNet_Awake)));
      harmony.Patch(shutdown,
        postfix: new HarmonyMethod(typeof(ConfigLiveReload), nameof(Postfix_ZNet_Shutdown)));
    }

    /// <summary>
    /// Clears the fields, so any postfix that still fires finds a null host or config in
    /// StartWatcher and does nothing.
    /// </summary>
    internal static void Dispose()
    {
      // Releases the watcher and coroutine; the ZNet.Awake/Shutdown patches are left in place.
      StopWatcher();
      _host = null;
      _config = null;
    }

    private static void Postfix_ZNet_Awake(ZNet __instance)
    {
      // A remote client's ZNet also wakes; stopping here keeps a watcher from a previous hosted
      // session from surviving into a client session.
      if (__instance != null && __instance.IsServer())
      {
        StartWatcher();
      }
      else
      {
        StopWatcher();
      }
    }

    private static void Postfix_ZNet_Shutdown()
    {
      StopWatcher();
    }

    private static void StartWatcher()
    {
      // Idempotent: a second Awake while a watcher exists keeps the existing one rather than
      // stacking a duplicate.
      if (_watcher != null || _config == null || _host == null) return;

      string cfgPath = _config.ConfigFilePath;
      if (string.IsNullOrEmpty(cfgPath))
      {
        Log.Warn("[Config Live Reload] Config path empty; live CFG reload disabled.");
        return;
      }

      string dir = Path.GetDirectoryName(cfgPath);
      string fileName = Path.GetFileName(cfgPath);
      // FileSystemWatcher throws on a missing directory, so bail early with a warning instead.
      if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(fileName) || !Directory.Exists(dir))
      {
        Log.Warn("[Config Live Reload] Config directory missing; live CFG reload disabled.");
        return;
      }

      try
      {
        // The filter is the file name only, so other files in the config folder never trigger a
        // reload.
        _watcher = new FileSystemWatcher(dir, fileName)
        {
          NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
          IncludeSubdirectories = false,
          SynchronizingObject = ThreadingHelper.SynchronizingObject
        };
        _watcher.Changed += OnFileEvent;
        // Created and Renamed catch editors that save by writing a temp file and then replacing or
        // renaming it over the CFG.
        _watcher.Created += OnFileEvent;
        _watcher.Renamed += OnFileEvent;
        _watcher.EnableRaisingEvents = true;
        Log.Info("[Config Live Reload] Watching server CFG for live edits (no restart needed).");
      }
      catch (Exception e)
      {
        Log.Error("[Config Live Reload] Failed to start watcher: " + e.Message);
        // Tears down a half-built watcher so a later Awake can retry from a null _watcher.
        StopWatcher();
      }
    }

    private static void StopWatcher()
    {
      // The routine is only stoppable through the host that started it; with no host the handle is
      // just dropped.
      if (_debounceRoutine != null && _host != null)
      {
        try { _host.StopCoroutine(_debounceRoutine); } catch { }
        _debounceRoutine = null;
      }

      if (_watcher == null) return;

      try
      {
        _watcher.EnableRaisingEvents = false;
        _watcher.Changed -= OnFileEvent;
        _watcher.Created -= OnFileEvent;
        _watcher.Renamed -= OnFileEvent;
        _watcher.Dispose();
      }
      catch { }
      _watcher = null;
    }

    private static void OnFileEvent(object sender, FileSystemEventArgs e)
    {
      // Events already queued for the main thread can arrive after Dispose or after the server
      // went away.
      if (_host == null || _config == null) return;
      // Only reload while the world is actually open on this machine.
      if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

      // Restart the debounce window on every event so a burst of rapid editor saves collapses
      // into one reload after things settle.
      if (_debounceRoutine != null)
      {
        _host.StopCoroutine(_debounceRoutine);
      }
      _debounceRoutine = _host.StartCoroutine(DebouncedReload());
    }

    // Unscaled-time wait so a paused/loading Valheim frame count can't stall or skip it.
    private static IEnumerator DebouncedReload()
    {
      yield return new WaitForSecondsRealtime(DebounceSeconds);
      // Cleared before reloading so a fresh event during Reload starts a new routine rather than
      // stopping a finished one.
      _debounceRoutine = null;
      TryReload();
    }

    private static void TryReload()
    {
      if (_config == null) return;
      // Rechecked because the world may have shut down during the debounce wait.
      if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

      try
      {
        // Editors often save as delete+create; after the settle window the file should exist.
        if (!File.Exists(_config.ConfigFilePath)) return;

        _config.Reload(); // keeps bound entry instances; fires SettingChanged for changed values
        Log.Info("[Config Live Reload] Reloaded server CFG from disk. Changed synced settings are pushed to clients automatically.");
      }
      catch (Exception e)
      {
        // ConfigFile.Reload can throw on a locked or partly written file; the current values stay
        // in memory until the next edit event.
        Log.Error("[Config Live Reload] Reload failed (keeping previous in-memory values): " + e.Message);
      }
    }
  }
}
