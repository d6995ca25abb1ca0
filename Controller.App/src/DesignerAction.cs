using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talvitix.Suite.Core;

namespace Controller.App;

/// <summary>Was die Designerfläche zu tun hat.</summary>
public enum DesignerAction { None, Save, Create, SaveAsTemplate }
