<%@ Control Language="C#" %>
<div class="comment"><textarea class="text"></textarea><input type="button" class="submit" value="Submit" /></div>
