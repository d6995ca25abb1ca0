namespace Controller.App;

/// <summary>Was die Designerfläche zu tun hat.</summary>
public enum DesignerAction { None, Save, Create, SaveAsTemplate }
