/*
 * Treats the surface around a fixed latitude and longitude as a flat plane tangent there, with x
 * toward east and y toward north. Refresh caches the axes that Normal, Point, Direction and
 * Project share, so it must run again once the body moves. Corridor tests a lane by sampling Deep,
 * which reads TerrainHeight.
 */
using System;
using UnityEngine;

namespace RecoveryFleet
{
    internal sealed class Water
    {
        internal readonly CelestialBody Body; internal readonly double Latitude, Longitude;
        private Vector3d center, east, north, radial;
        internal Water(CelestialBody body, double lat, double lon) { Body=body; Latitude=lat; Longitude=lon; Refresh(); }
        internal void Refresh() {
            center=Body.position; radial=(Body.GetWorldSurfacePosition(Latitude,Longitude,0)-center).normalized;
            east=(Body.GetWorldSurfacePosition(Latitude,Longitude+.002,0)-center).normalized;
            // Removing the radial part leaves a tangent east axis; near a pole the small longitude
            // step barely moves, so the fallbacks build one from the body's own axes.
            east=(east-Vector3d.Dot(east,radial)*radial).normalized;
            if(east.sqrMagnitude<.5){east=Vector3d.Cross(Body.transform.forward,radial).normalized;}
            if(east.sqrMagnitude<.5){east=Vector3d.Cross(Body.transform.right,radial).normalized;}
            north=Vector3d.Cross(east,radial).normalized;
        }
        /// <summary>
        /// Placing the map point on the tangent plane one radius out, then normalizing, gives its
        /// surface direction; Project reverses this.
        /// </summary>
        internal Vector3d Normal(Vector2 p){return (radial*Body.Radius+north*p.y+east*p.x).normalized;}
        internal Vector3 Point(Vector2 p,float height=0){return center+Normal(p)*(Body.Radius+height);}
        internal Vector3 Direction(Vector2 v){return east*v.x+north*v.y;}
        internal Vector2 Project(Vector3d point){
            // Directions about 84 degrees or more from the centre, including the far side, map to
            // infinity.
            var v=(point-center).normalized; var c=Vector3d.Dot(v,radial); if(c<=.1)return new Vector2(float.PositiveInfinity,float.PositiveInfinity);
            var scale=Body.Radius/c; return new Vector2((float)(Vector3d.Dot(v,east)*scale),(float)(Vector3d.Dot(v,north)*scale));
        }
        internal bool Deep(Vector2 p,float depth){return Body.ocean && TerrainHeight(p)<-depth;}
        /// <summary>
        /// With no terrain controller this returns 0, which Deep never counts as deep for a
        /// non-negative depth.
        /// </summary>
        internal float TerrainHeight(Vector2 p){var q=Body.pqsController;if(q==null)return 0;var n=Normal(p);var pos=center+n*Body.Radius;return (float)(q.GetSurfaceHeight(Body.GetRelSurfaceNVector(Body.GetLatitude(pos,false),Body.GetLongitude(pos,false)))-q.radius);}
        internal bool Corridor(Vector2 start,Vector2 end,float halfWidth,float depth,float step){
            // Example: a 1000 m lane with step 300 gives n of 4, checking the centre and both
            // edges at 0, 250, 500, 750 and 1000 m.
            var d=end-start;int n=Math.Max(1,Mathf.CeilToInt(d.magnitude/step));Vector2 normal=new Vector2(d.y,-d.x).normalized*halfWidth;
            for(int i=0;i<=n;i++){var r=start+d*(i/(float)n);if(!Deep(r,depth)||!Deep(r+normal,depth)||!Deep(r-normal,depth))return false;}
            return true;
        }
        internal static Vector2 Rotate(Vector2 direction,float degrees){float r=degrees*Mathf.Deg2Rad,s=Mathf.Sin(r),c=Mathf.Cos(r);return new Vector2(c*direction.x-s*direction.y,s*direction.x+c*direction.y);}
    }
}
