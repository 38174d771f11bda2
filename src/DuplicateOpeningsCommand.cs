/*
 * Scans the opening elements in the active view, finds groups that sit on top of each other within
 * a small tolerance, and lets the user review them before deleting checked copies. Execute sends
 * each element from OpeningDetectionEngine through OpeningSnapshot.Create, which drops unsupported
 * elements. It then passes the snapshots to DuplicateDetector.Find, turns each resulting group
 * into DuplicateRow entries with one suggested keeper, and shows them in a modal window.
 * ApplyReview then either selects one group or deletes the checked rows. Before deleting, it
 * re-reads every involved element from the model and rolls everything back if any check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    /// <summary>
    /// Holds an element's location, bounding box, ids and parameter text as read when Create ran;
    /// Start and End are set only for straight MEP curves and stay null for family instances.
    /// </summary>
    internal sealed class OpeningSnapshot
    {
        internal ElementId Id;
        internal XYZ Point, Start, End;
        internal double Rotation;
        internal XYZ Min,Max;
        /// <summary>
        /// Is -1 for MEP curves and for family instances without a host, so two such elements
        /// compare as having the same host.
        /// </summary>
        internal long HostId;
        internal long LevelId;
        internal long TypeId;
        internal long CategoryId;
        internal string Category,Family,Type,LevelName,Number,Status;
        internal bool Pinned,Connected,FacingFlipped,HandFlipped;
        /// <summary>
        /// Ranks copies within a group; the highest score becomes the suggested keeper.
        /// </summary>
        internal int Score;

        internal static OpeningSnapshot Create(Element element)
        {
            // Returns null for anything that is not an opening, is neither a FamilyInstance nor an
            // MEPCurve, or lacks a usable location or bounding box; callers filter these nulls
            // out.
            if(element==null||!OpeningDetectionEngine.IsOpeningElement(element))return null;
            FamilyInstance fi=element as FamilyInstance;
            MEPCurve curve=element as MEPCurve;
            BoundingBoxXYZ bb=element.get_BoundingBox(null);
            if(bb==null||(fi==null&&curve==null))return null;
            // A bounding box with any Min above Max is treated as unusable.
            if(bb.Min.X>bb.Max.X||bb.Min.Y>bb.Max.Y||bb.Min.Z>bb.Max.Z)return null;

            XYZ p;XYZ a=null,b=null;double rotation=0;bool connected=false;
            if(fi!=null){
                LocationPoint lp=fi.Location as LocationPoint;
                if(lp==null||lp.Point==null||fi.Symbol==null)return null;
                p=lp.Point;rotation=lp.Rotation;
            }else{
                LocationCurve lc=curve.Location as LocationCurve;
                // Curved MEP elements are skipped, because Exact compares only the two end points.
                if(lc==null||!(lc.Curve is Line))return null;
                a=lc.Curve.GetEndPoint(0);b=lc.Curve.GetEndPoint(1);
                // The midpoint gives curves a single Point, so the grid lookup in Find treats them
                // like point-based instances.
                p=(a+b)*0.5;
                // Any connected connector marks the curve as connected; if enumerating the
                // connectors throws, it is also counted as connected, which raises its Score.
                try{foreach(Connector c in curve.ConnectorManager.Connectors)if(c.IsConnected){connected=true;break;}}catch{connected=true;}
            }
            Level level=element.Document.GetElement(element.LevelId) as Level;
            string number=JalnotiaParameterUtils.GetOpeningNumber(element)??"";
            string status=JalnotiaParameterUtils.GetStatus(element)??"";
            OpeningSnapshot s=new OpeningSnapshot
            {
                Id=element.Id,Point=p,Start=a,End=b,Rotation=rotation,
                Min=bb.Min,Max=bb.Max,HostId=fi==null||fi.Host==null?-1:fi.Host.Id.Value,
                LevelId=element.LevelId.Value,TypeId=element.GetTypeId().Value,
                CategoryId=element.Category.Id.Value,
                Category=element.Category.Name,
                Family=fi!=null?(fi.Symbol.FamilyName??""):"MEP curve",
                Type=fi!=null?(fi.Symbol.Name??""):(element.Document.GetElement(element.GetTypeId())?.Name??""),
                LevelName=level==null?"(unknown)":level.Name,Number=number,Status=status,
                Pinned=element.Pinned,Connected=connected,FacingFlipped=fi!=null&&fi.FacingFlipped,HandFlipped=fi!=null&&fi.HandFlipped
            };
            // Adds 2 for a non-blank number, 1 for any status other than "NOT REVIEWED" (an empty
            // status counts too), 1 if pinned and 2 if connected. For example, a numbered,
            // unpinned, unconnected copy with status "NOT REVIEWED" scores 2.
            s.Score=(string.IsNullOrWhiteSpace(number)?0:2)+(status!="NOT REVIEWED"?1:0)+(s.Pinned?1:0)+(connected?2:0);
            return s;
        }
    }

    internal static class DuplicateDetector
    {
        /// <summary>
        /// 2 mm expressed in Revit's internal length units; every per-axis comparison uses it as an
        /// inclusive limit.
        /// </summary>
        static readonly double Tolerance=UnitUtils.ConvertToInternalUnits(2,UnitTypeId.Millimeters);
        /// <summary>
        /// Because a cell is wider than the tolerance, two points within tolerance on an axis fall
        /// in the same or an adjacent cell, so scanning the 27 surrounding cells finds every
        /// candidate.
        /// </summary>
        static readonly double Cell=UnitUtils.ConvertToInternalUnits(10,UnitTypeId.Millimeters);
        /// <summary>
        /// Floor keeps negative coordinates correct: a value half a cell below zero maps to cell
        /// -1, not 0.
        /// </summary>
        static long CellIndex(double value){return (long)Math.Floor(value/Cell);}
        static bool Near(double a,double b){return Math.Abs(a-b)<=Tolerance;}

        /// <summary>
        /// Two snapshots match only if they are different elements with the same type, category,
        /// host and flip flags, and if their rotation, end points, Point and bounding-box corners
        /// all agree within tolerance.
        /// </summary>
        internal static bool Exact(OpeningSnapshot a,OpeningSnapshot b)
        {
            if(a==null||b==null||a.Id==b.Id||a.TypeId!=b.TypeId||a.CategoryId!=b.CategoryId||a.HostId!=b.HostId||
               a.FacingFlipped!=b.FacingFlipped||a.HandFlipped!=b.HandFlipped)return false;
            // Compares angles around the circle: 0.0005 and 2π-0.0003 differ by 0.0008 radians,
            // which passes the 0.001 limit.
            double rotationDifference=Math.Abs(a.Rotation-b.Rotation)%(2*Math.PI);
            if(Math.Min(rotationDifference,2*Math.PI-rotationDifference)>0.001)return false;
            // A curve never matches a point-based instance.
            if((a.Start==null)!=(b.Start==null))return false;
            if(a.Start!=null)
            {
                bool same=NearPoint(a.Start,b.Start) && NearPoint(a.End,b.End);
                // A curve drawn in the opposite direction still counts as the same.
                bool reversed=NearPoint(a.Start,b.End) && NearPoint(a.End,b.Start);
                if(!same&&!reversed)return false;
            }
            return NearPoint(a.Point,b.Point) &&
                   Near(a.Min.X,b.Min.X)&&Near(a.Min.Y,b.Min.Y)&&Near(a.Min.Z,b.Min.Z)&&
                   Near(a.Max.X,b.Max.X)&&Near(a.Max.Y,b.Max.Y)&&Near(a.Max.Z,b.Max.Z);
        }

        static bool NearPoint(XYZ a,XYZ b){return Near(a.X,b.X)&&Near(a.Y,b.Y)&&Near(a.Z,b.Z);}

        /// <summary>
        /// Builds a union-find over item indices. Each item is compared only with earlier items in
        /// its own and neighbouring cells, so each nearby pair is tested once. Matches chain: if A
        /// matches B and B matches C, all three land in one group even when A and C are further
        /// apart than the tolerance.
        /// </summary>
        internal static List<List<OpeningSnapshot>> Find(List<OpeningSnapshot> items)
        {
            Dictionary<string,List<int>> cells=new Dictionary<string,List<int>>();
            int[] parent=Enumerable.Range(0,items.Count).ToArray();
            Func<int,int> root=null;
            // Path compression: each lookup rewrites parent entries to point straight at the root.
            root=i=>parent[i]==i?i:parent[i]=root(parent[i]);
            for(int i=0;i<items.Count;i++)
            {
                XYZ p=items[i].Point;long cx=CellIndex(p.X),cy=CellIndex(p.Y),cz=CellIndex(p.Z);
                for(long dx=-1;dx<=1;dx++)for(long dy=-1;dy<=1;dy++)for(long dz=-1;dz<=1;dz++)
                {
                    List<int> neighbours;
                    if(cells.TryGetValue(Key(cx+dx,cy+dy,cz+dz),out neighbours))
                        foreach(int j in neighbours)
                            if(Exact(items[i],items[j]))parent[root(i)]=root(j);
                }
                // Registers the item after it has been compared, so it is never compared with
                // itself and later items can find it.
                string key=Key(cx,cy,cz);List<int> list;
                if(!cells.TryGetValue(key,out list))cells[key]=list=new List<int>();
                list.Add(i);
            }
            // Groups indices by final root and drops singletons. Groups are sorted by the level
            // name, then the id, of their lowest-index member.
            return Enumerable.Range(0,items.Count)
                .GroupBy(root)
                .Select(g=>g.Select(i=>items[i]).ToList())
                .Where(g=>g.Count>1)
                .OrderBy(g=>g[0].LevelName)
                .ThenBy(g=>g[0].Id.Value)
                .ToList();
        }
        static string Key(long x,long y,long z){return x+":"+y+":"+z;}
    }

    /// <summary>
    /// One grid row per group member. Only Delete raises PropertyChanged, so the checkbox is the
    /// one value the window updates.
    /// </summary>
    internal sealed class DuplicateRow : INotifyPropertyChanged
    {
        bool _delete;
        public bool Delete { get{return _delete;} set{if(_delete==value)return;_delete=value;if(PropertyChanged!=null)PropertyChanged(this,new PropertyChangedEventArgs(nameof(Delete)));} }
        public int Group {get;set;}
        public long ElementId {get;set;}
        public string Level {get;set;}
        public string Category {get;set;}
        public string Family {get;set;}
        public string Type {get;set;}
        public string Number {get;set;}
        public string Status {get;set;}
        public string Suggestion {get;set;}
        public bool Pinned {get;set;}
        internal OpeningSnapshot Snapshot;
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Manual mode lets ApplyReview open and roll back its own transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DuplicateOpeningsCommand:IExternalCommand
    {
        public Result Execute(ExternalCommandData data,ref string message,ElementSet elements)
        {
            UIDocument uidoc=data.Application.ActiveUIDocument;if(uidoc==null)return Result.Cancelled;
            Document doc=uidoc.Document;
            if(doc.IsFamilyDocument){TaskDialog.Show("JALNOTIA - Duplicates","Open a project model first.");return Result.Cancelled;}
            View view;
            List<OpeningSnapshot> items;
            List<List<OpeningSnapshot>> groups;
            try
            {
                view=uidoc.ActiveView;
                if(view==null||view.IsTemplate){TaskDialog.Show("JALNOTIA - Duplicates","Open a model view before scanning.");return Result.Cancelled;}
                // Only openings visible in the active view are scanned; elements Create rejects
                // are dropped before grouping.
                items=OpeningDetectionEngine.GetOpeningsInActiveView(doc,view).Select(OpeningSnapshot.Create).Where(s=>s!=null).ToList();
                groups=DuplicateDetector.Find(items);
                if(groups.Count==0)
                {
                    TaskDialog.Show("JALNOTIA - Duplicates","No exact duplicates found in view: "+
                        view.Name+"\n\nScanned: "+items.Count+" visible JALNOTIA elements.\nTolerance: 2 mm. Linked models were not scanned.");
                    return Result.Succeeded;
                }
                var rows=new System.Collections.ObjectModel.ObservableCollection<DuplicateRow>();
                int gi=0;
                foreach(var g in groups)
                {
                    gi++;
                    // Highest Score wins and ties go to the lowest id; for scores of 2 and 2 with
                    // ids 500 and 480, element 480 is marked Keep.
                    OpeningSnapshot keeper=g.OrderByDescending(x=>x.Score).ThenBy(x=>x.Id.Value).First();
                    // Groups are numbered from 1 in Find's order. Rows within a group are listed
                    // by id, and none start checked.
                    foreach(var item in g.OrderBy(x=>x.Id.Value))
                        rows.Add(new DuplicateRow
                        {
                            Group=gi,ElementId=item.Id.Value,Level=item.LevelName,Family=item.Family,Type=item.Type,
                            Category=item.Category,Status=item.Status,Number=item.Number,Pinned=item.Pinned,
                            Suggestion=item.Id==keeper.Id?"Keep":"Review for deletion",Delete=false,Snapshot=item
                        });
                }
                var window=new DuplicateReviewWindow(rows,items.Count,view.Name);
                window.ShowDialog();
                // Runs after the modal window closes, using the choice it recorded.
                return ApplyReview(uidoc,rows,window.SelectedGroup,window.DeleteRequested,ref message);
            }
            catch(Exception ex)
            {
                message=ex.ToString();return Result.Failed;
            }
        }

        /// <summary>
        /// What the review window asked for: show one group, or delete the checked copies.
        /// </summary>
        internal static Result ApplyReview(UIDocument uidoc,IList<DuplicateRow> rows,int? selectedGroup,bool deleteRequested,ref string message)
        {
            Document doc=uidoc.Document;
            try
            {
                // A group selection takes priority; nothing is deleted on that path.
                if(selectedGroup.HasValue)
                {
                    var ids=rows.Where(r=>r.Group==selectedGroup.Value).Select(r=>new ElementId(r.ElementId)).ToList();
                    uidoc.Selection.SetElementIds(ids);
                    // If zooming fails, the elements stay selected.
                    try{uidoc.ShowElements(ids);}catch{}
                    return Result.Succeeded;
                }
                if(!deleteRequested)return Result.Succeeded;
                var selected=rows.Where(r=>r.Delete).ToList();
                if(selected.Count==0)return Result.Cancelled;
                // Refuses when any group has every row checked; for example, a group of 3 with 3
                // checked stops the whole operation.
                if(selected.GroupBy(r=>r.Group).Any(g=>g.Count()>=rows.Count(r=>r.Group==g.Key)))
                {
                    TaskDialog.Show("JALNOTIA - Duplicates","Keep at least one opening in every group.");return Result.Cancelled;
                }
                // Ids of every unchecked row across all groups; the deletion must leave all of
                // them in place.
                HashSet<long> expected=new HashSet<long>(rows.Where(r=>!r.Delete).Select(r=>r.ElementId));
                // Re-reads each checked element and the unchecked rows of its group from the
                // model. At least one exact match must still exist, otherwise nothing is deleted
                // and no transaction starts.
                foreach(DuplicateRow row in selected)
                {
                    OpeningSnapshot current=OpeningSnapshot.Create(doc.GetElement(new ElementId(row.ElementId)));
                    List<OpeningSnapshot> keptMatches=rows.Where(r=>r.Group==row.Group&&!r.Delete)
                        .Select(r=>OpeningSnapshot.Create(doc.GetElement(new ElementId(r.ElementId)))).Where(s=>s!=null).ToList();
                    if(current==null||!keptMatches.Any(m=>DuplicateDetector.Exact(current,m)))
                    {
                        TaskDialog.Show("JALNOTIA - Duplicates","No changes made. Element "+row.ElementId+" changed or no longer has an exact duplicate left unchecked.");
                        return Result.Cancelled;
                    }
                }
                HashSet<long> removedIds=new HashSet<long>();
                try
                {
                    using(Transaction t=new Transaction(doc,"JALNOTIA Delete Checked Duplicates"))
                    {
                        t.Start();
                        foreach(DuplicateRow row in selected)
                        {
                            Element e=doc.GetElement(new ElementId(row.ElementId));if(e==null)continue;
                            if(e.Pinned)e.Pinned=false;
                            // Delete returns the requested id plus any dependents Revit removes
                            // with it; these accumulate across the loop.
                            foreach(ElementId dependent in doc.Delete(e.Id))removedIds.Add(dependent.Value);
                            // Checked after each deletion so a cascade that reaches an unchecked
                            // row is undone at once.
                            if(removedIds.Overlaps(expected))
                            {
                                t.RollBack();
                                TaskDialog.Show("JALNOTIA - Duplicates","No changes made: Revit would also delete an unchecked duplicate. Review the selection and retry.");
                                return Result.Cancelled;
                            }
                        }
                        // A checked element that was not found, or that Revit did not report as
                        // removed, also cancels the whole batch.
                        if(!selected.All(r=>removedIds.Contains(r.ElementId)))
                        {
                            t.RollBack();
                            TaskDialog.Show("JALNOTIA - Duplicates","No changes made: Revit did not delete every checked element.");
                            return Result.Cancelled;
                        }
                        if(t.Commit()!=TransactionStatus.Committed)
                        {
                            TaskDialog.Show("JALNOTIA - Duplicates","Revit did not commit the deletion.");return Result.Failed;
                        }
                    }
                }
                catch(Exception ex)
                {
                    message=ex.Message;
                    TaskDialog.Show("JALNOTIA - Duplicates","Deletion failed. The transaction was rolled back: "+ex.Message);
                    return Result.Failed;
                }
                // The dependent count is valid because the earlier check ensures every checked id
                // is in removedIds.
                TaskDialog.Show("JALNOTIA - Duplicates",
                    "Deleted checked duplicates: "+selected.Count+
                    "\nAdditional dependent elements removed by Revit: "+(removedIds.Count-selected.Count)+"\nOne Undo restores this operation.");
                return Result.Succeeded;
            }
            catch(Exception ex)
            {
                message=ex.ToString();return Result.Failed;
            }
        }
    }
}
