/*
 * One property value attached to an entity and sent inside a PropertiesModel. Its owner is given
 * by one of the nullable parent id fields, which AddParentIdToProperty fills from an entity type.
 * The value goes in ValueString, ValueInt, ValueFloat, ValueBool or ValueDtm according to its
 * kind, and a general Value object sits alongside them.
 */
namespace Core.Shared.DMPProxies.Models
{
    using System;
    
    public class PropertyModel
    {
        public int? ExperimentId { get; set; }

        public int? DatasetId { get; set; }

        public int? FileId { get; set; }

        public int? ProjectId { get; set; }

        public int? StepId { get; set; }

        public int? WorkflowId { get; set; }
        
        public int? SampleId { get; set; }
        
        public int? GridId { get; set; }

        public int? PropertyTypeId { get; set; }

        public int? UnitId { get; set; }

        public string ValueString { get; set; }

        public long? ValueInt { get; set; }

        public double? ValueFloat { get; set; }

        public bool? ValueBool { get; set; }

        public DateTimeOffset? ValueDtm { get; set; }

        public int Index { get; set; }

        public string Group { get; set; }

        public int Id { get; set; }

        public DateTimeOffset CreationDate { get; set; }

        public string Creator { get; set; }

        public string CreatorName { get; set; }

        public Action[] Actions { get; set; }

        public DateTimeOffset UpdateDate { get; set; }

        public object Value { get; set; }

        public PropertyType PropertyType { get; set; }

        public void AddParentIdToProperty(EntityTypes parentType, int parentId)
        {
            // Only dataset, experiment, file, project, step and workflow map to a field here, and
            // every other entity type throws ArgumentException, so SampleId and GridId are never
            // set by this method.
            switch (parentType)
            {
                case EntityTypes.Dataset:
                    // Each call sets one id and leaves any id set by an earlier call in place, so
                    // calling with two types fills two fields.
                    this.DatasetId = parentId;
                    break;
                case EntityTypes.Experiment:
                    this.ExperimentId = parentId;
                    break;
                case EntityTypes.File:
                    this.FileId = parentId;
                    break;
                case EntityTypes.Project:
                    this.ProjectId = parentId;
                    break;
                case EntityTypes.Step:
                    this.StepId = parentId;
                    break;
                case EntityTypes.Workflow:
                    this.WorkflowId = parentId;
                    break;
                default:
                    throw new ArgumentException("Invalid entity type");
            }
        }
    }
}
