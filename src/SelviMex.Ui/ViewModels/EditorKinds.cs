namespace SelviMex.Ui.ViewModels;

/// <summary>The four condition kinds a condition row can take.</summary>
public enum ConditionKind { Name, Extension, Size, Age }

/// <summary>The five action kinds an action row can take.</summary>
public enum ActionKind { Move, Copy, Rename, Recycle, Notify }

/// <summary>The units a size condition is typed in.</summary>
public enum SizeUnit { Bytes, KB, MB, GB }
