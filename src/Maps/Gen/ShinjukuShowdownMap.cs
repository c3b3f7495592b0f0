/*
 * Builds the map definition for the "Severed Skyline" arena and returns it. The layout is mirrored
 * across x = 0: each piece, spawn and keyed platform on the left has a twin on the right.
 */
using JJKCards.Core;
using JJKCards.Maps;
using UnityEngine;
namespace JJKCards.Maps.Gen{
[MapKitData]
internal static class ShinjukuShowdownMap{
internal static MapKitMap Build(){
// RefY matches the y of piece 0, the wide ground piece.
var m=new MapKitMap{Key="shinjuku_showdown",Id="dalvovik.jjk.shinjuku_showdown.v2",Name="Severed Skyline",DressId=null,WidthPx=1620,HeightPx=911,ViewportPx=911,ObjectCount=14,RefObject=0,RefX=0f,RefY=-14.675f,HideThemeParticles=true,PadColor=MK.C(2592528639u)};
// Pieces 3 and 8 have key lists that alternate between outer and inner x positions, and they
// mirror each other.
m.Pieces=new MapKitPiece[]{MK.P(0,0f,-14.675f,60f,4.35f,0f,null,true),MK.P(0,-15.5f,-10.25f,5f,4.5f,0f,null,true),MK.P(0,-24f,-8f,12f,9f,0f,null,true),MK.P(0,-20.5f,0f,7f,2f,0f,
new[]{MK.K(-20.5f,0f,7f,2f,0f,1f,0),MK.K(-20.5f,0f,7f,2f,0f,1.8f,0),MK.K(-13.5f,0f,7f,2f,0f,2.8f,3),MK.K(-13.5f,0f,7f,2f,0f,1.8f,0),MK.K(-20.5f,0f,7f,2f,0f,2.8f,3)},true),MK.P(0,0f,0.55f,8.8f,0.9f,0f,null,true),MK.P(0,-7.5f,-12.2f,2.4f,0.6f,0f,null,true),MK.P(0,15.5f,-10.25f,5f,4.5f,0f,null,true),
MK.P(0,24f,-8f,12f,9f,0f,null,true),MK.P(0,20.5f,0f,7f,2f,0f,
new[]{MK.K(20.5f,0f,7f,2f,0f,1f,0),MK.K(20.5f,0f,7f,2f,0f,1.8f,0),MK.K(13.5f,0f,7f,2f,0f,2.8f,3),MK.K(13.5f,0f,7f,2f,0f,1.8f,0),MK.K(20.5f,0f,7f,2f,0f,2.8f,3)},true),MK.P(0,7.5f,-12.2f,2.4f,0.6f,0f,null,true)};
// Spawns alternate between team 0 on the left and team 1 on the right.
m.Ropes=new MapKitRope[0];m.Spawns=new MapKitSpawn[]{MK.S(0,0,-27.5f,-2.4f),MK.S(1,1,27.5f,-2.4f),MK.S(2,0,-15.5f,-6.9f),MK.S(3,1,15.5f,-6.9f)};
// The two pads use indices 5 and 9, the positions of the two small mirrored pieces.
m.Pads=new MapKitPad[]{MK.Pad(5,214.346f,14f,"pad0",0.5f),MK.Pad(9,214.346f,14f,"pad0",0.5f)};
// The two skin0 layers reuse the rects of pieces 3 and 8 and carry those indices.
m.Layers=new MapKitLayer[]{MK.L(0,null,0f,0f,480f,269.9259f,0f,0,252711935u,-1,0,0f,0f,0f),MK.L(1,"bg",0f,0f,66f,39.7407f,0f,0,uint.MaxValue,-1,0,0f,0f,0f),MK.L(1,"wheel",0f,9.6f,7f,7f,0f,100,4294967231u,-1,1,4f,0f,0f),MK.L(3,"paint",0f,-7.925f,60.6f,18.45f,0f,0,uint.MaxValue,-1,0,0f,0f,0f),MK.L(4,"skin0",-20.5f,0f,7f,2f,0f,0,uint.MaxValue,3,0,0f,0f,0f),MK.L(4,"skin0",20.5f,0f,7f,2f,0f,0,uint.MaxValue,8,0,0f,0f,0f)};
return m;}}}
