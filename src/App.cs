using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;

namespace ModernWakeup.App;

public class App : Application {
    protected override void OnStartup(StartupEventArgs e) {
        Text.Initialize();

        base.OnStartup(e);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public void InitializeComponent() {
        StartupUri = new("MainWindow.xaml", UriKind.Relative);
    }

    [STAThread]
    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public static void Main() {
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
