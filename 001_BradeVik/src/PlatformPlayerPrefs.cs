// The client's callers name the cached PlayerPrefs wrapper PlatformPlayerPrefs; it is MiteVik.BumblePrefs.
global using PlatformPlayerPrefs = MiteVik.BumblePrefs;
