namespace NationalInstruments { internal static class StandInMarker { } }
