// Stand-in for UnityEngine.SceneManagement: scenes by name, the active scene, LoadSceneAsync (finished by
// the frame loop in Engine.cs on a later frame) and the sceneLoaded/sceneUnloaded events. A Single load
// destroys the objects of the scenes it replaces, but for those kept by DontDestroyOnLoad.
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single
	}

	public struct Scene
	{
		private readonly SceneData data;

		internal Scene( SceneData data )
		{
			this.data = data;
		}

		public string name
		{
			get { return data?.name; }
		}

		public bool isLoaded
		{
			get { return data != null && data.loaded; }
		}

		public bool IsValid()
		{
			return data != null && ( Engine.scenes.Contains( data ) );
		}

		internal SceneData Data
		{
			get { return data; }
		}
	}

	public static class SceneManager
	{
		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
		public static event UnityAction<Scene> sceneUnloaded;

		public static Scene GetActiveScene()
		{
			return new Scene( Engine.activeScene );
		}

		public static Scene GetSceneByName( string name )
		{
			return new Scene( Engine.scenes.LastOrDefault( s => s.name == name ) );
		}

		public static bool SetActiveScene( Scene scene )
		{
			if ( !scene.IsValid() || !scene.isLoaded )
			{
				return false;
			}
			Engine.activeScene = scene.Data;
			return true;
		}

		public static AsyncOperation LoadSceneAsync( string sceneName, LoadSceneMode mode )
		{
			return Engine.LoadSceneAsync( sceneName, mode );
		}

		internal static void RaiseSceneLoaded( Scene scene, LoadSceneMode mode )
		{
			Raise( () => sceneLoaded?.Invoke( scene, mode ) );
		}

		internal static void RaiseSceneUnloaded( Scene scene )
		{
			Raise( () => sceneUnloaded?.Invoke( scene ) );
		}

		private static void Raise( Action raise )
		{
			try
			{
				raise();
			}
			catch ( Exception e )
			{
				Engine.LogException( e );
			}
		}
	}
}
