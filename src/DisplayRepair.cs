namespace DrataFen {
    // DrataFen's 'repair-display': a desktop that shows no virtio GPU display is restarted, then
    // the last size and scale are put back.
    internal static class DisplayRepair {
        public static string Run() {
            string restarted = "";
            if (!Displays.ShowsGpuDisplay(true) && !Displays.ShowsGpuDisplay(false)) {
                DisplayDriver.RestartDesktop();
                restarted = "no virtio GPU display showed, so the desktop restarted; ";
            }
            return restarted + "the last size: " + Displays.ApplyLast();
        }
    }
}
