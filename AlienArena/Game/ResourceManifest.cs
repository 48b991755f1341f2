/// <summary>
/// Lazily loads the "_resourceManifest" text asset from Resources on first access and caches its
/// non-empty lines as a set of names; ClearCache drops the set, so the next access reloads it.
/// </summary>
public static class ResourceManifest
{
	private static System.Collections.Generic.HashSet<string> _resources;
	
	public static System.Collections.Generic.HashSet<string> Resources
	{
		get
		{
			if(_resources == null)
			{
				UnityEngine.TextAsset manifest = UnityEngine.Resources.Load<UnityEngine.TextAsset>("_resourceManifest");
				
				_resources = new System.Collections.Generic.HashSet<string>();
				
				using(System.IO.StringReader reader = new System.IO.StringReader(manifest.text))
				{
					string s = string.Empty;
					
					do
					{
						s = reader.ReadLine();
						if(!string.IsNullOrEmpty(s) && !Resources.Contains(s))
							Resources.Add(s);
					} while(s != null);
				}
			}
			
			return _resources;
		}
	}
	
	public static void ClearCache()
	{
		_resources = null;
	}

}
