/*
 * Keeps a static registry of theme resource sources per ThemeType, each tagged with the
 * application and assembly path that registered it. ApplyTheme merges a theme's sources into one
 * dictionary, then on the UI dispatcher swaps it for the previously applied one and raises the
 * theme-changed notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Reflection;

using WELNEVEL.Framework.Rawe.Core;

namespace WELNEVEL.Framework.Rawe
{
  /// <summary>
  /// Theme manager handels a application theme and a set of several theme relative resources.
  /// </summary>
  public sealed class ThemeManager : Theme
  {
    /// <summary>
    /// One registration; RemoveResource deletes an entry only when all three fields match.
    /// </summary>
    private struct ApplicationResource
    {
      public Application Application;
      public string Source;
      public string Path;
    }

    /// <summary>
    /// Shared by all callers; a theme's entries keep insertion order, which becomes their merge
    /// order.
    /// </summary>
    static private Dictionary<ThemeType, List<ApplicationResource>> _applicationResources = new Dictionary<ThemeType, List<ApplicationResource>>();
    /// <summary>
    /// Dictionary last merged into the application resources, kept so the next apply can take it
    /// out; null until the first queued apply runs.
    /// </summary>
    static private ResourceDictionary _lastTheme = null;

    static public ResourceDictionary BaseResourceDictionary { get; private set; }

    static public string[] ThemeNames
    {
      get { return new string[] { "ExpressionDark", "Aero.NormalColor" }; }
    }

    /// <summary>
    /// Application.Current must exist when a static member is first used; nothing is registered
    /// yet, so the first applied theme is an empty dictionary.
    /// </summary>
    static ThemeManager()
    {
      BaseResourceDictionary = new ResourceDictionary();
      Application.Current.Resources.MergedDictionaries.Add(BaseResourceDictionary);

      ApplyTheme(ThemeType.ExpressionDarkTheme);
    }

    /// <summary>
    /// Add a resource dictionary.
    /// </summary>
    static public void AddResource(ThemeType type, string source, string path = null)
    {
      List<ApplicationResource> list;

      if (!_applicationResources.TryGetValue(type, out list))
      {
        list = new List<ApplicationResource>();
        _applicationResources.Add(type, list);
      }

      if (path == null)
      {
        // Defaults to the calling assembly's file path, so a later RemoveResource must come from
        // the same assembly or pass the same path.
        path = new Uri(Assembly.GetCallingAssembly().EscapedCodeBase).LocalPath;
      }

      list.Add(new ApplicationResource() { Application = Application.Current, Source = source, Path = path });
    }

    /// <summary>
    /// Remove a resource dictionary.
    /// </summary>
    static public bool RemoveResource(ThemeType type, string source, string path = null)
    {
      bool result = false;
      List<ApplicationResource> list;

      if (path == null)
      {
        path = new Uri(Assembly.GetCallingAssembly().EscapedCodeBase).LocalPath;
      }

      if (_applicationResources.TryGetValue(type, out list))
      {
        // Matches are copied with ToList before removal so the list isn't changed during
        // enumeration; result becomes true if any entry was removed.
        list.Where(ar => ar.Application == Application.Current && ar.Source == source && ar.Path == path).ToList().ForEach(ar => { list.Remove(ar); result = true; });
      }

      return result;
    }

    /// <summary>
    /// Get all theme resources from the application.
    /// </summary>
    static public ResourceDictionary GetApplicationTheme(ThemeType theme)
    {
      ResourceDictionary result = new ResourceDictionary();
      List<ApplicationResource> list;

      if (_applicationResources.TryGetValue(theme, out list))
      {
        // Sources whose lookup returns null are skipped.
        list.ForEach(ar =>
        {
          ResourceDictionary dict = GetThemeResourceDictionary(ar.Source, ar.Path);

          if (dict != null)
          {
            result.MergedDictionaries.Add(dict);
          }
        });
      }

      return result;
    }

    /// <summary>
    /// Apply next application theme.
    /// </summary>
    static public void ApplyTheme(ThemeType theme)
    {
      // The dictionary is built on the calling thread, but the swap is queued, so the theme shows
      // only after this method returns.
      var dictionary = GetApplicationTheme(theme);

      Application.Current.Dispatcher.BeginInvoke(new Action(() =>
      {
        if (dictionary != null)
        {
          Application.Current.Resources.MergedDictionaries.Remove(_lastTheme);
          _lastTheme = dictionary;
          Application.Current.Resources.MergedDictionaries.Add(dictionary);
        }

        OnThemeChanged(new ThemeChangedEventArgs(theme));
      }));
    }

    public ThemeManager()
    {
    }
  }
}
