/*
 * Options-file commands share a nullable ID and owning options-file ID, and feature commands add a
 * feature name plus a keyword name and value.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public interface IOptCommand
    {
        Int32? ID { get; set; }
        Int32? OptFileId { get; set; }
    }

    public interface IOptFeatureCommand : IOptCommand
    {
        String FeatureName { get; set; }
        String KeywordName { get; set; }
        String KeywordValue { get; set; }
    }
}
