// Stand-in for the GALREVAN framework and identity libraries: only the members the provider calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Identity.Common;

namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetadataValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public interface IHasMetadata
    {
        List<MetadataValue> MetadataContentObjs { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Metadata.Extensions
{
    public static class MetadataExtensions
    {
        public static string GetMetadataValue(this IHasMetadata entity, string name)
        {
            return entity.MetadataContentObjs?.FirstOrDefault(m => m.Name == name)?.Value;
        }

        public static void SetMetadataValue(this IHasMetadata entity, string name, string value)
        {
            entity.MetadataContentObjs.RemoveAll(m => m.Name == name);
            entity.MetadataContentObjs.Add(new MetadataValue { Name = name, Value = value });
        }
    }
}

namespace GALREVAN.Framework.Common
{
    public static class Utils
    {
        public static string RemoveVietnameseSign(string text)
        {
            var result = new StringBuilder();
            foreach (var c in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    result.Append(c);
                }
            }
            return result.ToString().Normalize(NormalizationForm.FormC).Replace('đ', 'd').Replace('Đ', 'D');
        }
    }
}

namespace GALREVAN.Framework.Constants
{
    public class Constants
    {
        public static class UserConstants
        {
            public static readonly Guid InternalSystemUserId = new Guid("00000000-0000-0000-0000-000000000001");
        }
    }
}

namespace GALREVAN.Framework.ApiUtils.Authentication
{
    public static class RequestUserUtils
    {
        public static RequestUser CreateRequestUser(Guid applicationId, Guid userId)
        {
            return new RequestUser { ApplicationId = applicationId, UserId = userId };
        }
    }
}

namespace GALREVAN.Identity.Common
{
    public class RequestUser
    {
        public Guid ApplicationId { get; set; }
        public Guid UserId { get; set; }
    }
}
