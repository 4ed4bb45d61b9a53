/*
 * Computes the support beams drawn under an automatically shaped roof piece, as pairs of points
 * inside the block's unit cube. GenerateBeams branches first on the roof type (straight slope,
 * eave, ridge) and then on the corner type. It builds each beam in a local frame where the slope
 * rises along +X, then rotates both ends about the block centre by the base rotation of a facing
 * before storing them. Slope sizes come from the piece's own Info or from neighbour data in
 * CornerInfo, RidgeCornerInfo, RidgeInfo and RidgeConnectInfo, and these must already be filled
 * for the case being built. Beams are returned in a primary set and a secondary set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace VSRoofing;

public partial class AutoRoofEntity : BlockEntityChisel, IRotatable
{
	/// <summary>
	/// Returns a dictionary with the keys "primary" and "secondary", each holding an array of beams
	/// that may be empty. It reads RoofType, RoofCornerType, Info, RoofInfo and the neighbour
	/// fields without changing them, and every call builds new lists.
	/// </summary>
	private Dictionary<string, Beam[]> GenerateBeams()
	{
		// Both lists collect beams across the whole switch, but only the top beam of a straight
		// slope with no corner is ever added to secondaryList.
		var primaryList = new List<Beam>();
		var secondaryList = new List<Beam>();

		switch (RoofType)
		{
			case AutoRoofType.Standard:

				// rise and run are the height and depth of one slope step. Slope 1 gives 1/3 and
				// 1, Slope 3 gives 1 and 1, and Slope 5 gives 1 and 1/3. The slope line therefore
				// always runs from (run*frontOff, botOff*rise) to that point plus (run, rise)
				// in X and Y.
				var rise = 1.0f / Math.Max(4 - Info.Slope, 1);
				var run = 1.0f / Math.Max(Info.Slope - 2, 1);
				// Shallow slopes (1, 2) are lifted by a table entry chosen by Slope and Placement,
				// and steep slopes (4, 5) are pushed forward by one. Slope 3 uses neither, so it
				// runs from (0,0) to (1,1). Indexing the table needs Slope in 1..5 and a Placement
				// index inside its columns.
				var botOff = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0;
				var frontOff = Info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - Info.Slope, (int)Info.Placement] : 0;
				// leftZ and rightZ are the two side edges of the piece in the local frame. leftZ
				// is also reused below wherever an X of 0 is needed.
				var leftZ = 0.0f;
				var rightZ = 1.0f;

				switch (RoofCornerType)
				{
					#region Standard
					// A straight slope gets up to four beams: a rafter along each side edge, a
					// bottom beam along the lower line and a top beam along the upper line, each
					// enabled by its RoofInfo flag.
					case AutoSlopeCornerType.None:
						if (RoofInfo.LeftBeam) 
						{
							Beam beam = new Beam()
							{
								Start = new Vec3f(run * frontOff, botOff * rise, leftZ),
								End = new Vec3f(run * frontOff + run, botOff * rise + rise, leftZ)
							};

							// The rotation turns the local +X slope direction toward the facing
							// named by the side variant. Every beam below is rotated in the same
							// way before it is stored, so its coordinates are always written in
							// the local frame first.
							beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam);
						}	

						if (RoofInfo.RightBeam) 
						{
							Beam beam = new Beam()
							{
								Start = new Vec3f(run * frontOff, botOff * rise, rightZ),
								End = new Vec3f(run * frontOff + run, botOff * rise + rise, rightZ)
							};

							beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam);
						}

						// These values set the Z span of the horizontal beams: Normal gives 0 to
						// 1, Left gives 0 to 0.5, and any other variant gives 1 to 0.5. A
						// side-eave piece therefore gets half-length beams on one side only.
						var backLeft = SideEaveVariant == EaveVariant.Normal ? 0.0f : (SideEaveVariant == EaveVariant.Left ? 0.0f : 1.0f);
						var backRight = SideEaveVariant == EaveVariant.Normal ? 1.0f : 0.5f;

						if (RoofInfo.BottomBeam)
						{
							// The bottom beam keeps X and Y fixed at the slope's lower point and
							// runs across Z.
							Beam beam = new Beam()
							{
								Start = new Vec3f(run * frontOff, botOff * rise, backLeft),
								End = new Vec3f(run * frontOff,  botOff * rise, backRight)
							};

							beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam);
						}

						if (RoofInfo.TopBeam)
						{
							// The top beam sits at the slope's upper point. It is the only beam
							// that goes into the secondary list.
							Beam beam = new Beam()
							{
								Start = new Vec3f(run * frontOff + run, botOff * rise + rise, backLeft),
								End = new Vec3f(run * frontOff + run, botOff * rise + rise, backRight)
							};

							beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							secondaryList.Add(beam);
						}
						break;

					#endregion
					#region Outer
					// An outer corner gets a diagonal hip beam, a rafter for the neighbouring face
					// and, optionally, bottom beams on both faces. ClockWiseOuter is true when the
					// corner's direction equals the side turned counter-clockwise, and that choice
					// mirrors most of the geometry below.
					case AutoSlopeCornerType.Outer:
						BlockFacing face = BlockFacing.FromCode(Block.Variant["side"]).GetCCW();
						bool ClockWiseOuter =  face == BlockFacing.FromCode(CornerInfo?.Direction);

						// startX/endX are the X values and startY/endY the Y values of the
						// slope's lower and upper ends.
						var startX = run * frontOff;
						var endX = run * frontOff + run;
						var startY = botOff * rise;
						var endY = botOff * rise + rise;

						// Z copies X so the hip runs diagonally in plan, and the clockwise case
						// mirrors it to 1 - X. For Slope 3 the hip goes from (0,0,0) to (1,1,1),
						// or from (0,0,1) to (1,1,0) when clockwise.
						var startZ = startX;
						var endZ = endX;

						if(ClockWiseOuter) {
							startZ = 1.0f - startZ;
							endZ = 1.0f - endZ;
						}

						Beam beam2 = new Beam()
						{
							Start = new Vec3f(startX, startY, startZ),
							End = new Vec3f(endX, endY, endZ)
						};

						beam2.Start = Utils.RotateAboutCenter(beam2.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
						beam2.End = Utils.RotateAboutCenter(beam2.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

						primaryList.Add(beam2);

						// Beam on other side

						beam2 = new Beam()
						{
							Start = new Vec3f(run * frontOff, botOff * rise,  leftZ),
							End = new Vec3f(run * frontOff + run, botOff * rise + rise, leftZ)   
						};

						
						// The second rafter is the left-edge rafter turned into the other face's
						// frame. That frame is the corner's direction when counter-clockwise and
						// the piece's own side otherwise.
						var newDirection = !ClockWiseOuter ? CornerInfo?.Direction : Block.Variant["side"];

						beam2.Start = Utils.RotateAboutCenter(beam2.Start, RoofBlock.GetBaseRotation(newDirection));
						beam2.End = Utils.RotateAboutCenter(beam2.End, RoofBlock.GetBaseRotation(newDirection));

						primaryList.Add(beam2);

						// Right Beam

						if (!ClockWiseOuter && RoofInfo.CornerRightBeam)
						{
							// A right-edge rafter is added only in the counter-clockwise case, and
							// only when CornerRightBeam is set.
							beam2 = new Beam()
							{
								Start = new Vec3f(run * frontOff, botOff * rise, rightZ),
								End = new Vec3f(run * frontOff + run, botOff * rise + rise, rightZ)    
							};

							beam2.Start = Utils.RotateAboutCenter(beam2.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam2.End = Utils.RotateAboutCenter(beam2.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam2);
						}

						// Back beams

						if (RoofInfo.BottomBeam) 
						{
							// Both bottom beams lie flat at the bottom height with a constant X
							// and run along Z. When counter-clockwise, the first spans Z 1 to the
							// front offset in the piece's own frame, and the second spans Z 0 to 1
							// minus that offset in the corner's frame. The clockwise case swaps
							// the two spans.
							if (!ClockWiseOuter) 
							{
								startX = endX = run * frontOff;
								startZ = 1.0f;
								endZ = run * frontOff;
							}
							else 
							{
								startX = endX = run * frontOff;
								startZ = 0.0f;
								endZ = 1.0f - run * frontOff;
							}

							beam2 = new Beam()
							{
								Start = new Vec3f(startX, botOff * rise, startZ),
								End = new Vec3f(endX, botOff * rise,  endZ)
							};

							beam2.Start = Utils.RotateAboutCenter(beam2.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam2.End = Utils.RotateAboutCenter(beam2.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam2);

							if (!ClockWiseOuter) 
							{
								startX = endX = run * frontOff;
								startZ = 0.0f;
								endZ = 1.0f - run * frontOff;
							}
							else 
							{
								startX = endX = run * frontOff;
								startZ = 1.0f;
								endZ = run * frontOff;
							}

							beam2 = new Beam()
							{
								Start = new Vec3f(startX, botOff * rise, startZ),
								End = new Vec3f(endX, botOff * rise, endZ)
							};

							// This bottom beam is rotated by the corner's direction rather than
							// the side, so it lies along the neighbouring face.
							beam2.Start = Utils.RotateAboutCenter(beam2.Start, RoofBlock.GetBaseRotation(CornerInfo?.Direction));
							beam2.End = Utils.RotateAboutCenter(beam2.End, RoofBlock.GetBaseRotation(CornerInfo?.Direction));

							primaryList.Add(beam2);
						}

						break;

					#endregion
					#region Inner
					// An inner corner needs CornerInfo to hold a value, because .Value throws
					// InvalidOperationException when it is empty. pairRise, pairRun and the two step
					// offsets repeat the rise, run and offset derivation for the paired slope.
					case AutoSlopeCornerType.Inner:
						var pairCorner = CornerInfo.Value;
						var pairRise = 1.0f / Math.Max(4 - pairCorner.Slope, 1);
						var pairRun = 1.0f / Math.Max(pairCorner.Slope - 2, 1);
						var botOffStep2 = pairCorner.Slope < 3 ? HEIGHT_DEPTH_OFFSET[pairCorner.Slope - 1, (int)pairCorner.Placement] : 0;
						var frontOffStep2 = pairCorner.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - pairCorner.Slope, (int)pairCorner.Placement] : 0;
						var isClockWiseInner = (BlockFacing.FromCode(Block.Variant["side"]).GetCCW() == BlockFacing.FromCode(pairCorner.Direction));

						(Vec3f _start, Vec3f _end) = Utils.CreateInnerCornerBeam(Info, pairCorner, isClockWiseInner);

						// Support beam
		
						var hasSolutionInner = _start != null && _end != null;

						// CreateInnerCornerBeam may return null ends. hasSolutionInner records
						// whether both ends exist, and every branch below chooses between a beam
						// taken from that corner line and a fallback built from the piece's own
						// slope.
						if(hasSolutionInner) {
							beam2 = new Beam();
							// The clones keep this beam's points separate from _start and _end,
							// which the Solve calls below read in the unrotated frame.
							beam2.Start = _start.Clone();
							beam2.End = _end.Clone();

							beam2.Start = Utils.RotateAboutCenter(beam2.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam2.End = Utils.RotateAboutCenter(beam2.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam2);
						}

						if(isClockWiseInner) {
							// A left-edge trim rafter is considered only when the paired slope is
							// shallow (Slope 1 or 2) and its Placement index is below 2.
							if (pairCorner.Slope < 3 && pairCorner.Placement < AutoSlopePlacement.Upper) 
							{
								if(hasSolutionInner) {
									beam2 = new Beam();
									// This beam starts where the corner line crosses Z = 0 and
									// ends at the top of the left edge. It is kept only if Start.X
									// < End.X, so a crossing at or past the top adds nothing.
									beam2.Start = Utils.SolveVectorAtZValue(_start, _end, leftZ);
									beam2.End = new Vec3f(run * frontOff + run, botOff * rise + rise, leftZ);

									if (beam2.Start.X < beam2.End.X) 
									{
										beam2.Start = Utils.RotateAboutCenter(beam2.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
										beam2.End = Utils.RotateAboutCenter(beam2.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));
										primaryList.Add(beam2);
									}
								}
								else if(Info.Placement == AutoSlopePlacement.Upper || Info.Placement == AutoSlopePlacement.Middle && pairCorner.Placement == AutoSlopePlacement.Lower) {
									beam2 = new Beam();
									beam2.Start = new Vec3f(run * frontOff, botOff * rise,  leftZ);
									beam2.End = new Vec3f(run * frontOff + run, botOff * rise + rise, leftZ);

									beam2.Start = Utils.RotateAboutCenter(beam2.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
									beam2.End = Utils.RotateAboutCenter(beam2.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));
									primaryList.Add(beam2);
								}
							}

							// Connection beams
							if (hasSolutionInner) 
							{
								beam2 = new Beam();
								// This connection beam takes the corner-line point at X equal to
								// the front offset and forces it onto the X = 0 face. It then
								// joins that point to the pair's upper point, whose Z is measured
								// from 1 because the pair rises across Z.
								beam2.Start = Utils.SolveVectorAtXValue(_start, _end, run * frontOff);
								beam2.Start.X = 0.0f;
								beam2.End = new Vec3f(0.0f, botOffStep2 * pairRise + pairRise, 1.0f - (pairRun * frontOffStep2 + pairRun));

								beam2.Start = Utils.RotateAboutCenter(beam2.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								beam2.End = Utils.RotateAboutCenter(beam2.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

								primaryList.Add(beam2);
							}
							else if(CornerInfo?.Placement == AutoSlopePlacement.Upper || 
							   (CornerInfo?.Placement == AutoSlopePlacement.Middle && Info.Placement == AutoSlopePlacement.Upper)) 
							{
								beam2 = new Beam();
								// Without a corner line, the pair's whole slope is drawn on the X
								// = 0 face. This happens only when the pair is Upper, or when the
								// pair is Middle and the piece is Upper.
								beam2.Start = new Vec3f(0.0f, botOffStep2 * pairRise, 1.0f - (pairRun * frontOffStep2));
								beam2.End = new Vec3f(0.0f, botOffStep2 * pairRise + pairRise, 1.0f - (pairRun * frontOffStep2 + pairRun));

								beam2.Start = Utils.RotateAboutCenter(beam2.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								beam2.End = Utils.RotateAboutCenter(beam2.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								primaryList.Add(beam2);
							}
						}
						else {

							// The counter-clockwise branch mirrors the clockwise one. The first
							// beam joins the corner line at Z = 0 to the top of the left edge.
							var beam3 = new Beam();

							if(hasSolutionInner) {
								beam3.Start = Utils.SolveVectorAtZValue(_end, _start, leftZ);
								beam3.End = new Vec3f(run * frontOff + run, botOff * rise + rise, 0.0f);

								beam3.Start = Utils.RotateAboutCenter(beam3.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								beam3.End = Utils.RotateAboutCenter(beam3.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

								primaryList.Add(beam3);
							}
							else {
								// Fallback: the full left rafter is drawn when the piece is Upper,
								// or when it is Middle and its pair is Lower.
								if(Info.Placement == AutoSlopePlacement.Upper || (Info.Placement == AutoSlopePlacement.Middle && CornerInfo?.Placement == AutoSlopePlacement.Lower)) 
								{
									beam3.Start = new Vec3f(run * frontOff, botOff * rise,  leftZ);
									beam3.End = new Vec3f(run * frontOff + run, botOff * rise + rise, leftZ);

									beam3.Start = Utils.RotateAboutCenter(beam3.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
									beam3.End = Utils.RotateAboutCenter(beam3.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));
									primaryList.Add(beam3);
								}
							}

							var beam4 = new Beam();

							// For own slopes below 3, the point where the corner line reaches X =
							// 0 is joined to the pair's upper point on that face.
							if (hasSolutionInner && Info.Slope < 3)
							{
								beam4.Start = Utils.SolveVectorAtXValue(_start, _end, leftZ);
								beam4.End = new Vec3f(leftZ, botOffStep2 * pairRise + pairRise, pairRun * frontOffStep2 + pairRun);

								beam4.Start = Utils.RotateAboutCenter(beam4.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								beam4.End = Utils.RotateAboutCenter(beam4.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								primaryList.Add(beam4);
							}
							else if(Info.Slope == 1 && pairCorner.Slope == Info.Slope && pairCorner.Placement == AutoSlopePlacement.Upper && Info.Placement == AutoSlopePlacement.Middle) 
							{
								// Without a corner line, the pair's slope on the X = 0 face is
								// drawn in one case only: both slopes are 1, the pair is Upper and
								// the piece is Middle.
								beam4.Start = new Vec3f(leftZ, botOffStep2 * pairRise, pairRun * frontOffStep2);
								beam4.End = new Vec3f(leftZ, botOffStep2 * pairRise + pairRise, pairRun * frontOffStep2 + pairRun);

								beam4.Start = Utils.RotateAboutCenter(beam4.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								beam4.End = Utils.RotateAboutCenter(beam4.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								primaryList.Add(beam4);
							}
						}

						// Right beam
						if (isClockWiseInner && RoofInfo.RightBeam) 
						{
							// The right-edge rafter at Z = 1 exists only in the clockwise case,
							// because in that case the right edge is not taken by the corner.
							var beam3 = new Beam();

							beam3.Start = new Vec3f(run * frontOff, botOff * rise,  1.0f);
							beam3.End = new Vec3f(run * frontOff + run, botOff * rise + rise, 1.0f);

							beam3.Start = Utils.RotateAboutCenter(beam3.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam3.End = Utils.RotateAboutCenter(beam3.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							primaryList.Add(beam3);
						}

						// Top Beam
						if (RoofInfo.TopBeam) 
						{
							// Unlike the straight slope, an inner corner puts its full-width top
							// beam in the primary list.
							Beam beam = new Beam()
							{
								Start = new Vec3f(run * frontOff + run, botOff * rise + rise, 0),
								End = new Vec3f(run * frontOff + run, botOff * rise + rise, 1.0f)
							};

							beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam);
						}

						// Eave Addition
						if (pairCorner.Slope == 3 || pairCorner.Placement == AutoSlopePlacement.Upper) 
						{
							// x and z both give the Z of the edge (0 when clockwise, 1 otherwise),
							// while b2_x and b2_z are the start and end X. The beam therefore runs
							// along X from 0 to the top of the own slope, at the pair's top
							// height.
							var x = isClockWiseInner ? leftZ : rightZ;
							var z = isClockWiseInner ? leftZ : rightZ;

							var b2_x = leftZ;
							var b2_z = run * frontOff + run;

							Beam beam = new Beam()
							{
								Start = new Vec3f(b2_x, botOffStep2 * pairRise + pairRise, x),
								End = new Vec3f(b2_z, botOffStep2 * pairRise + pairRise, z)
							};
							
							beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam);
						}
						break;
					#endregion
					#region InnerRidge
					// A ridge with an inner corner is split into two halves along Z. _top is
					// matched inside the Z 0..0.5 box and _bot inside the Z 0.5..1 box. isSolution
					// records whether a slice beam has already been made.
					case AutoSlopeCornerType.InnerRidge:
						(AutoSlopeCornerInfo? _top, AutoSlopeCornerInfo? _bot) = RidgeCornerInfo.Value;
						var isSolution = false;

						if (_top != null) 
						{
							var info = (AutoSlopeInfo)_top;

							var rise_1 = 1.0f / Math.Max(4 - info.Slope, 1);
							var run_1 = 1.0f / Math.Max(info.Slope - 2, 1);
							var botOff_1 = info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[info.Slope - 1, (int)info.Placement] : 0;
							var frontOff_1 = info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - info.Slope, (int)info.Placement] : 0;
							// These are the diamond extents: the full run and rise for steep
							// slopes, and half of them for Slope 3 or less. For example, Slope 2
							// gives a run of 1/2 and a rise of 1/4.
							var addDiamond_ = info.Slope > 3 ? run_1 : run_1 / 2;
							var addDiamondTop_ = info.Slope > 3 ? rise_1 : rise_1 / 2;

							(Vec3f ridgeStart, Vec3f ridgeEnd) = Utils.CreateInnerCornerBeam(Info, info, false, new Cuboidf(0,0,0,1,1,0.5f));

							var hasSolution = ridgeStart != null && ridgeEnd != null;
							
							if(hasSolution) {

								var beam_123 = new Beam();
								beam_123.Start = ridgeStart.Clone();
								beam_123.End = ridgeEnd.Clone();
								beam_123.Start = Utils.RotateAboutCenter(beam_123.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								beam_123.End = Utils.RotateAboutCenter(beam_123.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

								primaryList.Add(beam_123);

								// Slice beam

								beam_123 = new Beam(); 
								// The slice beam takes the corner-line point at Z = 0.5, with X
								// clamped to at most 1, and runs flat from there back to X = 0.
								// Its height is the neighbour's bottom plus its diamond rise.
								beam_123.Start = Utils.SolveVectorAtZValue(ridgeStart, ridgeEnd, 0.5f);
								beam_123.Start.X = beam_123.Start.X > 1.0f ? 1.0f : beam_123.Start.X;
								beam_123.End = beam_123.Start.Clone();
								beam_123.End.X = 0;
								beam_123.Start.Y = beam_123.End.Y = botOff_1 * rise_1 + addDiamondTop_;

								beam_123.Start = Utils.RotateAboutCenter(beam_123.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								beam_123.End = Utils.RotateAboutCenter(beam_123.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

								primaryList.Add(beam_123);

								// This flag stops the bottom half from adding a second slice beam.
								isSolution = true;

								var beam23 = new Beam();
								// This beam joins the corner line's crossing at Z = 0 to the top
								// of the own slope's left edge.
								beam23.Start = Utils.SolveVectorAtZValue(ridgeStart, ridgeEnd, 0f);
								beam23.End = new Vec3f(run * frontOff + run, botOff * rise + rise, 0.0f);
								beam23.Start = Utils.RotateAboutCenter(beam23.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								beam23.End = Utils.RotateAboutCenter(beam23.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

								primaryList.Add(beam23);
							}
							else 
							{
								// && binds tighter than ||. The full left rafter is drawn when the
								// piece is Upper, or when it is Middle and the top neighbour is
								// Upper.
								if(Info.Placement == AutoSlopePlacement.Upper || Info.Placement == AutoSlopePlacement.Middle && info.Placement == AutoSlopePlacement.Upper) 
								{
									var beam23 = new Beam();

									beam23.Start = new Vec3f(run * frontOff, botOff * rise,  0.0f);
									beam23.End = new Vec3f(run * frontOff + run, botOff * rise + rise, 0.0f);

									beam23.Start = Utils.RotateAboutCenter(beam23.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
									beam23.End = Utils.RotateAboutCenter(beam23.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));
									primaryList.Add(beam23);
								}

								// Diamond connection

								if((Info.Slope < 3 && info.Slope < 3) && Info.Placement >= AutoSlopePlacement.Lower && info.Placement == AutoSlopePlacement.Upper) 
								{
									// The diamond connection stands on the X = 1 face. It rises
									// from the neighbour's bottom point by its diamond rise and
									// run, and is drawn only for two shallow slopes with the
									// neighbour Upper.
									var beam234 = new Beam();
									beam234.Start = new Vec3f(1.0f, botOff_1 * rise_1, frontOff_1 * run_1);
									beam234.End = new Vec3f(1.0f, botOff_1 * rise_1 + addDiamondTop_,  frontOff_1 * run_1 + addDiamond_);
									beam234.Start = Utils.RotateAboutCenter(beam234.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
									beam234.End = Utils.RotateAboutCenter(beam234.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

									primaryList.Add(beam234);
								}
							}
						}

						if (_bot != null) 
						{
							// The bottom half repeats the top half's steps in the Z 0.5..1 box
							// with the clockwise flag true. Its slice beam is added only if the
							// top half made none.
							var info = (AutoSlopeInfo)_bot;

							var rise_2 = 1.0f / Math.Max(4 - info.Slope, 1);
							var run_2 = 1.0f / Math.Max(info.Slope - 2, 1);
							var botOff_2 = info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[info.Slope - 1, (int)info.Placement] : 0;
							var frontOff_2 = info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - info.Slope, (int)info.Placement] : 0;
							var addDiamond_2 = info.Slope > 3 ? run_2 : run_2 / 2;
							var addDiamondTop_2 = info.Slope > 3 ? rise_2 : rise_2 / 2;

							(Vec3f ridgeStart, Vec3f ridgeEnd) = Utils.CreateInnerCornerBeam(Info, info, true, new Cuboidf(0,0, 0.5f, 1,1,1));

							var hasSolution2 = ridgeStart != null && ridgeEnd != null;

							if(hasSolution2) 
							{
								var beam2_1 = new Beam();
								beam2_1.Start = ridgeStart.Clone();
								beam2_1.End = ridgeEnd.Clone();

								beam2_1.Start = Utils.RotateAboutCenter(beam2_1.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								beam2_1.End = Utils.RotateAboutCenter(beam2_1.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

								primaryList.Add(beam2_1);

								if(!isSolution) {
								
									beam2_1 = new Beam();
									beam2_1.Start = Utils.SolveVectorAtZValue(ridgeStart, ridgeEnd, 0.5f);
									beam2_1.Start.X = beam2_1.Start.X > 1.0f ? 1.0f : beam2_1.Start.X;
									beam2_1.End = beam2_1.Start.Clone();
									beam2_1.End.X = 0;
									beam2_1.Start.Y = beam2_1.End.Y = botOff_2 * rise_2 + addDiamondTop_2;

									beam2_1.Start = Utils.RotateAboutCenter(beam2_1.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
									beam2_1.End = Utils.RotateAboutCenter(beam2_1.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

									primaryList.Add(beam2_1);

									isSolution = true;
								}
							}
							else 
							{
								if((Info.Slope < 3 && info.Slope < 3) && Info.Placement >= AutoSlopePlacement.Lower && info.Placement == AutoSlopePlacement.Upper) 
								{
									var beam234 = new Beam();
									// This diamond is placed on the X = rightZ face. Its start Z
									// is measured from 1 because the bottom neighbour lies toward
									// the Z = 1 side.
									beam234.Start = new Vec3f(rightZ, botOff_2 * rise_2,  1.0f - frontOff_2 * run_2);
									beam234.End = new Vec3f(rightZ, botOff_2 * rise_2 + addDiamondTop_2,  frontOff_2 * run_2 + addDiamond_2);
									beam234.Start = Utils.RotateAboutCenter(beam234.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
									beam234.End = Utils.RotateAboutCenter(beam234.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

									primaryList.Add(beam234);
								}
							}
						}

						// When neither half produced a slice, a shallow piece with a Placement
						// index below 2 gets a flat beam along X at Z = 0.5. The height comes from
						// the bottom neighbour unless it is Upper, otherwise from the top
						// neighbour.
						if(!isSolution && Info.Slope < 3 && Info.Placement < AutoSlopePlacement.Upper) 
						{
							if (_bot != null && ((AutoSlopeInfo)_bot).Placement != AutoSlopePlacement.Upper)
							{
								var info = (AutoSlopeInfo)_bot;

								var rise_3 = 1.0f / Math.Max(4 - info.Slope, 1);
								var botOff_3 = info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[info.Slope - 1, (int)info.Placement] : 0;
								// Here addDiamond_3 is a rise, not a run: the full rise_3 for
								// steep slopes and half of it otherwise.
								var addDiamond_3 = info.Slope > 3 ? rise_3 : rise_3 / 2;

								var beam34 = new Beam();
								beam34.Start = new Vec3f(run * frontOff, botOff_3 * rise_3 + addDiamond_3,  0.5f);
								beam34.End = new Vec3f(run * frontOff + run, botOff_3 * rise_3 + addDiamond_3, 0.5f);

								beam34.Start = Utils.RotateAboutCenter(beam34.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								beam34.End = Utils.RotateAboutCenter(beam34.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

								primaryList.Add(beam34);
							}
							else if (_top != null && ((AutoSlopeInfo)_top).Placement != AutoSlopePlacement.Upper) 
							{
								var info = (AutoSlopeInfo)_top;

								var rise_3 = 1.0f / Math.Max(4 - info.Slope, 1);
								var botOff_3 = info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[info.Slope - 1, (int)info.Placement] : 0;
								var addDiamond_3 = info.Slope > 3 ? rise_3 : rise_3 / 2;

								var beam34 = new Beam();
								beam34.Start = new Vec3f(run * frontOff, botOff_3 * rise_3 + addDiamond_3,  0.5f);
								beam34.End = new Vec3f(run * frontOff + run, botOff_3 * rise_3 + addDiamond_3, 0.5f);

								beam34.Start = Utils.RotateAboutCenter(beam34.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
								beam34.End = Utils.RotateAboutCenter(beam34.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

								primaryList.Add(beam34);
							}
						}

						// Top beam
						if (RoofInfo.TopBeam) 
						{
							// The ridge-corner top beam spans the whole Z width at the own slope's
							// upper point.
							var beam4 = new Beam();
							beam4.Start = new Vec3f(run * frontOff + run, botOff * rise + rise, leftZ);
							beam4.End = new Vec3f(run * frontOff + run, botOff * rise + rise, rightZ);
							beam4.Start = Utils.RotateAboutCenter(beam4.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam4.End = Utils.RotateAboutCenter(beam4.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam4);
						}
						break;
				}
				#endregion

				break;
			case AutoRoofType.Eave:
				// An eave uses the same rise, run and offset derivation as a straight slope, but
				// its beams cover only the upper half of the slope line.
				var rise5 = 1.0f / Math.Max(4 - Info.Slope, 1);
				var run5 = 1.0f / Math.Max(Info.Slope - 2, 1);
				var botOff5 = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0;
				var frontOff5 = Info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - Info.Slope, (int)Info.Placement] : 0;

				switch (RoofCornerType)
				{
					#region Standard
					// Eave rafters start at half the run and half the rise. For Slope 3 (both
					// offsets zero) a rafter runs from (0.5, 0.5) to (1, 1).
					case AutoSlopeCornerType.None:
						var z2_1 = 0.0f;
						var z2_2 = 1.0f;

						if (RoofInfo.LeftBeam) 
						{
							Beam beam = new Beam()
							{
								Start = new Vec3f(run5 * frontOff5 + run5 / 2, botOff5 * rise5 + rise5 / 2, z2_1),
								End = new Vec3f(run5 * frontOff5 + run5, botOff5 * rise5 + rise5, z2_1)
							};

							beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam);
						}	
						
						if (RoofInfo.RightBeam) 
						{
							Beam beam = new Beam()
							{
								Start = new Vec3f(run5 * frontOff5 + run5 / 2, botOff5 * rise5 + rise5 / 2, z2_2),
								End = new Vec3f(run5 * frontOff5 + run5, botOff5 * rise5 + rise5, z2_2)
							};

							beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam);
						}

						break;

					#endregion
					#region Outer
					// An outer eave gets only the upper half of the diagonal hip, mirrored in Z by
					// the same clockwise test as the slope case.
					case AutoSlopeCornerType.Outer:
						BlockFacing face = BlockFacing.FromCode(Block.Variant["side"]).GetCCW();
						bool ClockWiseOuter =  face == BlockFacing.FromCode(CornerInfo?.Direction);

						var startX = run5 * frontOff5 + run5 / 2;
						var endX = run5 * frontOff5 + run5;
						var startY = botOff5 * rise5 + rise5 / 2;
						var endY = botOff5 * rise5 + rise5;

						var startZ = startX;
						var endZ = endX;

						if(ClockWiseOuter) {
							startZ = 1.0f - startZ;
							endZ = 1.0f - endZ;
						}

						Beam eaveBeam = new Beam()
						{
							Start = new Vec3f(startX, startY, startZ),
							End = new Vec3f(endX, endY, endZ)
						};

						eaveBeam.Start = Utils.RotateAboutCenter(eaveBeam.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
						eaveBeam.End = Utils.RotateAboutCenter(eaveBeam.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

						primaryList.Add(eaveBeam);
						break;

					#endregion
					#region Inner
					case AutoSlopeCornerType.Inner:

						// As with the slope case, CornerInfo must hold a value here.
						var pairCorner4 = CornerInfo.Value;

						var isClockWiseInner = (BlockFacing.FromCode(Block.Variant["side"]).GetCCW() == BlockFacing.FromCode(pairCorner4.Direction));

						// The corner line is searched only in the upper quarter of the block (X
						// and Y from 0.5). Its Z half is chosen by the turning direction.
						var box = isClockWiseInner ? 
						new Cuboidf(0.5f,0.5f, 0, 1,1,0.5f) : 
						new Cuboidf(0.5f,0.5f, 0.5f, 1,1,1);

						(Vec3f _start, Vec3f _end) = Utils.CreateInnerCornerBeam(Info, pairCorner4, isClockWiseInner, box);

						// Support beam
						if (_start != null && _end != null) {
							Beam beam = new Beam();
							beam.Start = _start.Clone();
							beam.End = _end.Clone();

							beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Block.Variant["side"]));
							beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Block.Variant["side"]));

							primaryList.Add(beam);
						}

						break;
					#endregion
				}

				break;
			case AutoRoofType.Ridge:

				// TempRef holds one slope per horizontal facing index, and a null slot means no
				// slope on that side.
				AutoSlopeInfo?[] TempRef;

				// A ridge with no neighbour data is treated as having its own slope on both the
				// clockwise and the counter-clockwise sides of its facing.
				if (EmptyRidge()) 
				{
					TempRef = new AutoSlopeInfo?[4];
					TempRef[BlockFacing.FromCode(Block.Variant["side"]).GetCW().Index] = Info;
					TempRef[BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Index] = Info;
				}
				else 
				{
					TempRef = RidgeInfo;
				}

				// For each slot, prev is the slot of the counter-clockwise facing and next is the
				// slot of the clockwise facing.
				for (int i = 0; i < 4; i++)
				{
					var current = TempRef[i];
					var prev = TempRef[BlockFacing.ALLFACES[i].GetCCW().Index];
					var next = TempRef[BlockFacing.ALLFACES[i].GetCW().Index];

					if (current != null) 
					{
						var info = (AutoSlopeInfo)current;

						var rise_ = 1.0f / Math.Max(4 - info.Slope, 1);
						var run_ = 1.0f / Math.Max(info.Slope - 2, 1);
						var botOff_ = info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[info.Slope - 1, (int)info.Placement] : 0;
						var frontOff_ = info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - info.Slope, (int)info.Placement] : 0;

						// Middle correction
						if(info.Slope == 5 && info.Placement == AutoSlopePlacement.Middle)
						{
							rise_ = rise_ / 2;
							run_ = run_ / 2;
							frontOff_ *= 2;
						}

						var addDiamond_ = info.Slope > 3 ? run_ : run_ / 2;
						var addDiamondTop_ = info.Slope > 3 ? rise_ : rise_ / 2;
						// midOff is the Z where a ridge beam ends: 1/3 for Slope 5 and 0.5
						// otherwise.
						var midOff = info.Slope > 4 ? 0.33333333333f : 0.5f;

						// Middle correction (Beam 2, 3

						var midOff_2 = 0f;
						// When a Slope 5 Middle piece has a next neighbour, the beam instead
						// starts at Z 1/3 and ends at Z 0.5.
						if(info.Slope == 5 && info.Placement == AutoSlopePlacement.Middle && next != null) {
							midOff_2 = 0.33333333333f;
							midOff = 0.5f;
						}

						// With no next neighbour the beam ends at Z 0, so it stays on the edge
						// instead of turning toward the centre.
						var midOff_3 = !next.HasValue ? 0f : midOff;

						// The enum's zero value or Left allows the left beam. It is rotated by the
						// opposite of facing i, so a slope stored for one facing rises from the
						// other side.
						if(RidgeRoofInfo[i] == EaveVariant.None || RidgeRoofInfo[i] == EaveVariant.Left) {
							Beam beam_ = new Beam()
							{
								Start = new Vec3f(run_ * frontOff_, botOff_ * rise_, midOff_2),
								End = new Vec3f(run_ * frontOff_ + addDiamond_, botOff_ * rise_ + addDiamondTop_, midOff_3)
							};

							beam_.Start = Utils.RotateAboutCenter(beam_.Start, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));
							beam_.End = Utils.RotateAboutCenter(beam_.End, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));

							primaryList.Add(beam_);
						}

						if(RidgeRoofInfo[i] == EaveVariant.None || RidgeRoofInfo[i] == EaveVariant.Right) {
							Beam beam_ = new Beam();

							// A right edge beam is drawn only when the counter-clockwise slot is
							// empty.
							if (prev == null) 
							{
								// The beam is skipped when the connection data on that
								// counter-clockwise side holds a corner of the same slope.
								// continue ends this slot, and nothing else in it would run after
								// this point.
								if (RidgeConnectInfo[BlockFacing.ALLFACES[i].GetCCW().Index].Item2 != null && RidgeConnectInfo[BlockFacing.ALLFACES[i].GetCCW().Index].Item2?.Slope == info.Slope) 
								{
									continue;
								}

								beam_ = new Beam()
								{
									Start = new Vec3f(run_ * frontOff_, botOff_ * rise_, 1),
									End = new Vec3f(run_ * frontOff_ + addDiamond_, botOff_ * rise_ + addDiamondTop_, 1)
								};

								beam_.Start = Utils.RotateAboutCenter(beam_.Start, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));
								beam_.End = Utils.RotateAboutCenter(beam_.End, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));

								primaryList.Add(beam_);
							}
						}
					}
					else // current slot empty
					{
						// For an empty slot with an empty clockwise neighbour, a connection beam
						// is drawn only when both connection entries exist. It is sized from the
						// first entry and runs from Z 0 toward midOff.
						if (current == null && next == null && RidgeConnectInfo[i].Item1 != null && RidgeConnectInfo[i].Item2 != null) 
						{
							var info = RidgeConnectInfo[i].Item1.Value;

							var rise_ = 1.0f / Math.Max(4 - info.Slope, 1);
							var run_ = 1.0f / Math.Max(info.Slope - 2, 1);
							var botOff_ = info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[info.Slope - 1, (int)info.Placement] : 0;
							var frontOff_ = info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - info.Slope, (int)info.Placement] : 0;
							var addDiamond_ = info.Slope > 3 ? run_ : run_ / 2;
							var addDiamondTop_ = info.Slope > 3 ? rise_ : rise_ / 2;
							var midOff = info.Slope > 4 ? 0.33333333333f : 0.5f;

							var beam34 = new Beam();
							beam34.Start = new Vec3f(run_ * frontOff_, botOff_ * rise_, 0);
							beam34.End = new Vec3f(run_ * frontOff_ + addDiamond_, botOff_ * rise_ + addDiamondTop_,  midOff);
							beam34.Start = Utils.RotateAboutCenter(beam34.Start, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));
							beam34.End = Utils.RotateAboutCenter(beam34.End, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Opposite.Code));
							primaryList.Add(beam34);
						}

						// The reference slope is the first that exists among prev, next and the
						// two connection entries.
						var nextRef = prev ?? next ?? RidgeConnectInfo[i].Item1 ?? RidgeConnectInfo[i].Item2;

						var nextRightSet = false;

						// nextRightSet is true when the neighbour's half-eave already covers this
						// side. It is tested on next first and on prev only when next is empty.
						if (next != null) 
						{
							nextRightSet = RidgeRoofInfo[BlockFacing.ALLFACES[i].GetCW().Index] == EaveVariant.Left;
						}
						else if (prev != null) 
						{
							nextRightSet = RidgeRoofInfo[BlockFacing.ALLFACES[i].GetCCW().Index] == EaveVariant.Right;
						}

						// A flat beam from the centre to the X = 1 edge at Z 0.5 is drawn for
						// reference slopes below 5. Its height is the reference's bottom plus half
						// its rise, or the full rise for Slope 4.
						if (nextRef != null && (nextRef?.Slope < 5 && !nextRightSet)) 
						{
							var info = (AutoSlopeInfo)nextRef;

							var rise_ = 1.0f / Math.Max(4 - info.Slope, 1);
							var botOff_ = info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[info.Slope - 1, (int)info.Placement] : 0;
							var addDiamond_ = info.Slope > 3 ? rise_ : rise_ / 2;

							var beam34 = new Beam();
							beam34.Start = new Vec3f(0.5f, botOff_ * rise_ + addDiamond_,  0.5f);
							beam34.End = new Vec3f(1f, botOff_ * rise_ + addDiamond_, 0.5f);
							// This beam is rotated by facing i itself, not its opposite, so it
							// points toward the empty side.
							beam34.Start = Utils.RotateAboutCenter(beam34.Start, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Code));
							beam34.End = Utils.RotateAboutCenter(beam34.End, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[i].Code));
							primaryList.Add(beam34);
						}	
					}
				}
				break;
		}

		// Both keys are always present, even when their arrays are empty.
		return new Dictionary<string, Beam[]>
		{
			{ "primary", primaryList.ToArray() },
			{ "secondary", secondaryList.ToArray() }
		};
	}
}
