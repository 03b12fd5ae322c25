// Stand-in for DevExpress.Xpf.Themes.Office2013DarkGray.v14.2 (a DevExpress theme, not served): the editor only loads this
// assembly by name (MainWindowView, Assembly.Load); the stand-in controls use WPF's own look, so it holds no styles.
