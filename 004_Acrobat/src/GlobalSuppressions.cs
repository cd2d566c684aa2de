// This file is used by Code Analysis to maintain SuppressMessage 
// attributes that are applied to this project.
// Project-level suppressions either have no target or are given 
// a specific target and scoped to a namespace, type, member, etc.
using System.Diagnostics.CodeAnalysis;
using System;
[assembly:
    SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>", Scope = "member", Target = "~M:Plugins.Acrobat.AcrobatRetreiver.CheckForProcess(ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.ApplicationInfo)~System.Boolean")]

[assembly:
    SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>", Scope = "member", Target = "~M:Plugins.Acrobat.AcrobatRetreiver.GetDocumentInfo(ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.ApplicationInfo)~ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo")]

[assembly:
    SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>", Scope = "member", Target = "~M:Plugins.Acrobat.AcrobatRetreiver.ExtractDocumentInfo~ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo")]

[assembly:
    SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>", Scope = "member", Target = "~M:Plugins.Acrobat.AcrobatRetreiver.InvokeMember(System.Object,System.String,System.Reflection.BindingFlags,System.Object[])~System.Object")]
