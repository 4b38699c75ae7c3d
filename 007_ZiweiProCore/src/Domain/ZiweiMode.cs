/*
 * Options for the school, palace naming, time handling and algorithm variants. They carry no logic
 * here, so their effect depends on the code that reads them.
 */
namespace ZiweiPro.Core.Domain;

// ---------- 流派与时间模式 ----------
public enum SchoolMode { Feixing, SanheStar, Qintian }
public enum PalaceNamingMode { Modern, Classic }
public enum TrueSolarTimeMode { Off, On }
public enum NightZiMode { SameDay, NextDay }
public enum YearBoundaryMode { LunarNewYear, Lichun }
public enum LeapMonthMode { Split15, AsCurrent, AsNext }
/// <summary>
/// The first member of each enum has value zero, so it is the default for an unset field.
/// </summary>
public enum BrightnessTableMode { IztroStandard, None }

// ---------- 算法细节开关 ----------
public enum FuBiSihuaMode { Enabled, Disabled }
public enum FireBellDirectionMode { ForwardUnified, YinYangGender }
public enum GengSihuaMode { Feixing, ZhongzhouLu, WangTingzhi, North }
