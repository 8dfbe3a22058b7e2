/*
 * Wraps a Godot navigation region so other code can rebake its navmesh, wait for the rebake to
 * finish, and query paths and nearest navigable points. RebakeNavmesh clears the mesh and starts a
 * chain of server callbacks: geometry parsing calls BakeNavmesh, whose async bake calls
 * FinishedBaking. FinishedBaking hands the new mesh to the region and clears ProcessingNavmesh.
 * Queries use a map RID that is stored only after the server reports a map change with a nonzero
 * iteration, and until then they return null or an empty path. OnReplaced, passed to
 * AppManager.Register, turns off this instance's map and region and turns on the replacement's.
 */
using Godot;
using System;

public partial class NavController : Node3D
{	
	[Signal] public delegate void NavmeshInitializedEventHandler();

	public bool IsInitialized { get; set; } = false;
    [Export] public NavigationRegion3D NavigationRegion3D { get; set; }
    
	private Rid _mapRid { get; set; }
	public bool ProcessingNavmesh { get; set; } = false;
	private NavigationMeshSourceGeometryData3D GeometryData { get; set; }

    public override void _Ready()
    {
		AppManager.Register<NavController>(this, OnReplaced);
        // This runs on every map change, so IsInitialized is set and NavmeshInitialized is emitted
        // again on each later update. It stores this region's map, which may not be the rid that
        // changed.
        NavigationServer3D.MapChanged += (rid) => {
			if (NavigationServer3D.MapGetIterationId(rid) == 0) // The map is yet to be properly initialized. Skipping for now
			{
				GD.Print("Not yet initialized");
				return;
			}
			GD.Print("Map changed " + rid);
			_mapRid = NavigationRegion3D.GetNavigationMap();
            IsInitialized = true;
			this.EmitSignal(SignalName.NavmeshInitialized);
		};
	}

	public void OnReplaced(NavController newInstance)
	{
		Rid thisRegionRid = NavigationRegion3D.GetRid();
		Rid thisMapRid = NavigationRegion3D.GetNavigationMap();

		NavigationServer3D.MapSetActive(thisMapRid, false);
		NavigationServer3D.RegionSetEnabled(thisRegionRid, false);
		// Forcing the update applies the disabled state now instead of waiting for the next server
		// sync.
		NavigationServer3D.MapForceUpdate(thisMapRid);

		NavigationServer3D.RegionSetEnabled(newInstance.NavigationRegion3D.GetRid(), true);
		NavigationServer3D.MapSetActive(newInstance.NavigationRegion3D.GetNavigationMap(), true);
	}

    public void RebakeNavmesh()
    {
        // A rebake requested while another is running is dropped, not queued.
        if (ProcessingNavmesh)
            return;
            
        GD.Print("Rebuilding Navmesh");

        NavigationRegion3D.NavigationMesh.Clear();
        GeometryData = new NavigationMeshSourceGeometryData3D();

        ProcessingNavmesh = true;

        SourceGeometry();
    }

    /// <summary>
    /// Polls every 100 ms. It returns at once if no rebake is running, and it never returns if
    /// FinishedBaking is never reached.
    /// </summary>
    public async System.Threading.Tasks.Task WaitUntilNavmeshRebuilt()
    {
        while (ProcessingNavmesh)
        {
            await System.Threading.Tasks.Task.Delay(100);
        }
    }

    private void SourceGeometry()
    {
        GD.Print("Sourcing Geometry");

        GeometryData.Clear();

        NavigationServer3D.ParseSourceGeometryData(
            NavigationRegion3D.NavigationMesh,
            GeometryData,
            NavigationRegion3D,
            Callable.From(BakeNavmesh)
        );
    }

    private void BakeNavmesh()
    {
        GD.Print("Baking Navmesh");

        NavigationServer3D.BakeFromSourceGeometryDataAsync(
            NavigationRegion3D.NavigationMesh, 
            GeometryData, 
            Callable.From(FinishedBaking)
        );
    }

    private void FinishedBaking()
    {
        NavigationServer3D.RegionSetNavigationMesh(NavigationRegion3D.GetRid(), NavigationRegion3D.NavigationMesh);

        ProcessingNavmesh = false;

        GD.Print("Rebuilt Navmesh");
    }

    public Vector3? GetPoint(Vector3 origin, Vector3 direction)
    {
        var spaceState = GetWorld3D().DirectSpaceState;

        // The mask uint.MaxValue hits every collision layer. The ray ends at origin + direction,
        // so the length of direction sets its reach.
        var query = PhysicsRayQueryParameters3D.Create(origin, origin + direction, uint.MaxValue);
        var result = spaceState.IntersectRay(query);

        if (result.Count == 0)
        {
            return null;
        }
        return (Vector3)result["position"];
    }

    public Vector3? GetNavPoint(Vector3 origin, Vector3 direction)
    {
        var point = GetPoint(origin, direction);
        if (!point.HasValue)
        {
            return null;
        }

        if (!_mapRid.IsValid)
        {
            return null;
        }

        // Snaps the physics hit to the nearest point on the navigation map.
        return NavigationServer3D.MapGetClosestPoint(_mapRid, point.Value);
    }

    public Vector3[] GetPath(Vector3 A, Vector3 B)
    {
        if (!_mapRid.IsValid)
        {
            return new Vector3[] { };
        }

        // Passing true asks the server for an optimized path between A and B.
        return NavigationServer3D.MapGetPath(_mapRid, A, B, true);
    }
}
