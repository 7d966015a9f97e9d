/*
 * Converts world positions into GUI map coordinates and draws the slice of a zone's map texture
 * that lies inside a square radar around a point. Outdoor zones take their bounds from
 * WorldContent and dungeons take them from DungeonLayout. The uv math treats the texture as
 * spanning exactly those bounds.
 */
using UnityEngine;

namespace Chronicles
{
    public static class WorldMap
    {
        public const float RadarRange=40;
        public static Rect ZoneBounds(int zone){return WorldContent.IsOutdoor(zone)?WorldContent.Region(zone).bounds:DungeonLayout.Get(zone).WorldBounds;}

        public static Vector2 MapPoint(Vector3 position,Rect world,Rect display)
        {
            // GUI y grows downward, so world z is flipped. With world (0,0,1000,1000) and display
            // (10,10,200,200), z=1000 maps to y=10 and z=0 maps to y=210.
            return new Vector2(display.x+(position.x-world.x)/world.width*display.width,
                display.yMax-(position.z-world.y)/world.height*display.height);
        }

        public static bool InRadar(Vector3 position,int zone,Vector3 player,int playerZone)
        {
            // Height is ignored; the entity must share the player's zone.
            return zone==playerZone&&new Vector2(position.x-player.x,position.z-player.z).sqrMagnitude<=RadarRange*RadarRange;
        }

        public static void DrawRadarMap(Texture texture,int zone,Vector3 center,Rect display)
        {
            if(texture==null)return;
            Rect bounds=ZoneBounds(zone);
            Rect view=new Rect(center.x-RadarRange,center.z-RadarRange,RadarRange*2,RadarRange*2);
            // The radar square is intersected with the zone bounds, so near an edge only the part
            // that overlaps is drawn.
            Rect crop=Rect.MinMaxRect(Mathf.Max(bounds.xMin,view.xMin),Mathf.Max(bounds.yMin,view.yMin),
                Mathf.Min(bounds.xMax,view.xMax),Mathf.Min(bounds.yMax,view.yMax));
            if(crop.width<=0||crop.height<=0)return;
            // The top-left corner of the drawn rect comes from crop.yMax, because higher z appears
            // higher on screen.
            Vector2 min=MapPoint(new Vector3(crop.xMin,0,crop.yMax),view,display);
            Rect position=new Rect(min.x,min.y,crop.width/view.width*display.width,crop.height/view.height*display.height);
            Rect uv=new Rect((crop.xMin-bounds.xMin)/bounds.width,(crop.yMin-bounds.yMin)/bounds.height,crop.width/bounds.width,crop.height/bounds.height);
            GUI.DrawTextureWithTexCoords(position,texture,uv,false);
        }
    }
}
