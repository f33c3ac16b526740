/*
 * Nancy serializer that claims every content type and then always throws, so any response built
 * through the plain AsJson path fails loudly instead of skipping the request-aware serializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nancy;

namespace Octopus.Platform.Web.Json
{
    public sealed class DoNotUseJsonNetSerializer : ISerializer
    {
        public bool CanSerialize(string contentType)
        {
            return true;
        }

        public void Serialize<TModel>(string contentType, TModel model, Stream outputStream)
        {
            throw new NotSupportedException("Don't use AsJson(). Use AsOctopusJson()");
        }

        public IEnumerable<string> Extensions { get; private set; }
    }
}
