/*
 * Shared enums for app categories, OS targeting, risk levels, reboot needs, firmware and service
 * start modes and toast kinds, plus an interface for objects that react to a language change.
 */
using System;

namespace GalteLix.Core;

public enum Category { Performance, Gaming, Privacy, Services, Network, Interface, Power }

/// <summary>OSTarget: Win10=1, Win11=2, All=3.</summary>
[Flags]
public enum OsTarget { Win10 = 1, Win11 = 2, All = 3 }

public enum Risk { Safe, Moderate, Advanced }

/// <summary>Reboot requirement: None, SignOut, or Restart.</summary>
public enum Reboot { None, SignOut, Restart }

public enum LegacyMode { None, ShowWhenOn, ShowWhenChanged }

public enum FirmwareMode { Unknown, Uefi, Legacy }

/// <summary>Service start type.</summary>
public enum StartMode { Automatic = 2, Manual = 3, Disabled = 4 }

public enum ToastKind { Info, Success, Warning, Error }

public interface ILocalized
{
    void OnLanguageChanged();
}
