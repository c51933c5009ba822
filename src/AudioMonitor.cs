namespace MelriVan.Windows {

  // Al cerrar la ventana se para el monitor de audio. Nada en el programa lo arranca todavía,
  // así que no hay nada que parar.
  static class AudioMonitor {
    public static void Stop() { }
  }
}
