<?xml version="1.0" encoding="UTF-8"?>
<!-- Example stylesheet: writes a header comment, then each Line of the document as one C line. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:tl="http://www.tornetec.example/TargetLink">
  <xsl:output method="text" encoding="UTF-8"/>
  <xsl:template match="/tl:SourceFile">
    <xsl:text>/* File: </xsl:text><xsl:value-of select="@name"/>
    <xsl:text>, module: </xsl:text><xsl:value-of select="tl:Config/@module"/><xsl:text> */&#13;&#10;</xsl:text>
    <xsl:for-each select="tl:Line">
      <xsl:value-of select="."/><xsl:text>&#13;&#10;</xsl:text>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
