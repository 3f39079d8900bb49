namespace SelviMex.Ui.Views;

/// <summary>Which button closed a <see cref="ModalWindow"/>; None when it was dismissed.</summary>
public enum ModalResult { None, Primary, Secondary }
