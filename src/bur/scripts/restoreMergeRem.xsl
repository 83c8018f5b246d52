<?xml version="1.0" encoding="utf-8"?>
<!-- Merges a backup's configuration into the local one (%OCEROOT%\bur\scripts\restoreMergeRem.xsl):
     the local configuration is copied, but each child of RES_ROOT that the backup configuration
     (parameter backupConfig) also holds is taken from the backup. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:param name="backupConfig"/>
  <xsl:variable name="backup" select="document($backupConfig)/RES_ROOT"/>

  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="/RES_ROOT/*">
    <xsl:variable name="name" select="name()"/>
    <xsl:choose>
      <xsl:when test="$backup/*[name() = $name]">
        <xsl:copy-of select="$backup/*[name() = $name]"/>
      </xsl:when>
      <xsl:otherwise>
        <xsl:copy-of select="."/>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
