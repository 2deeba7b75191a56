/*
 * Holds bindable state for a video list: a name, a loading flag, icon and color strings, and an
 * observable video collection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using VallaTix.Models;
using VallaTix.Services;
using Windows.System;

using System.Collections.ObjectModel;
using System.Net.Http;


namespace VallaTix.ViewModels
{
 public partial class HomeCustomRail : ObservableObject
 {
 /// <summary>
 /// Plain property, so unlike the generated ones below, setting it raises no change notification.
 /// </summary>
 public string PlaylistName { get; set; }
 [ObservableProperty] private bool isLoading;
 [ObservableProperty] private string customIcon;
 [ObservableProperty] private string customColor;
 
 /// <summary>
 /// Get-only, so views keep one collection and see updates only through its change events.
 /// </summary>
 public ObservableCollection<Video> Source { get; } = new ObservableCollection<Video>();
 }
}
